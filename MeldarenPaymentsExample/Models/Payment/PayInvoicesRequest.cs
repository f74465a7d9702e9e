using System.Text.Json.Serialization;

namespace Meldaren.Payments.Example.Models.Payment;

public sealed class PayInvoicesRequest
{
    public int[]? SalesInvoiceIds { get; set; }
    public int MemberId { get; set; }
    public List<PaymentMethod>? PaymentMethods { get; set; }
    public PaymentProvider PaymentProvider { get; set; } = PaymentProvider.MeldarenPay;

    /// <summary>
    /// URLs from the pricing quote that the payment and its 3-D Secure rounds post to.
    /// </summary>
    [JsonIgnore]
    public string? PaymentAction { get; set; }
    [JsonIgnore]
    public string? PaymentThreeDsAction { get; set; }
    [JsonIgnore]
    public string? ChallengeAction { get; set; }
}
