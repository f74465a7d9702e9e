namespace Meldaren.Payments.Example.Models.Payment;

public sealed class PayInvoicesRequest
{
    public int[]? SalesInvoiceIds { get; set; }
    public int MemberId { get; set; }
    public List<PaymentMethod>? PaymentMethods { get; set; }
}
