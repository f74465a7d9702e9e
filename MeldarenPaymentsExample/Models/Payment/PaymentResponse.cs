/*
 * Holds the result of a payment call, including any 3-D Secure challenge URL and the form fields
 * to post there.
 */
using System.Text.Json.Serialization;

namespace Meldaren.Payments.Example.Models.Payment;

public sealed class PaymentResponse
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PaymentResponseStatus ResponseStatus { get; set; }
    public string? TransactionId { get; set; }
    public string? Message { get; set; }
    public string? PaymentProviderReference { get; set; }
    public int? ResponseCode { get; set; }
    public string? ThreeDSecureChallengeUrl { get; set; }
    public Dictionary<string, string>? ThreeDSecureChallengeFields { get; set; }

    /// <summary>
    /// Only PaymentSuccessful counts as success; every other status reads as false. The flag is
    /// left out of serialised JSON.
    /// </summary>
    [JsonIgnore]
    public bool Success => ResponseStatus == PaymentResponseStatus.PaymentSuccessful;
}
