/*
 * Payment outcomes, written in JSON as member names.
 */
using System.Text.Json.Serialization;

namespace Meldaren.Payments.Example.Models.Payment;

/// <summary>
/// Serialized by name, so the JSON carries member names, not the numbers beside them.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PaymentResponseStatus
{
    /// <summary>
    /// As the first member it is zero, so an unset status reads as PaymentFailed.
    /// </summary>
    PaymentFailed = 0,
    /// <summary>
    /// The only status that leads to a 3-D Secure challenge.
    /// </summary>
    ThreeDSecureChallengeRequired = 1,
    PaymentSuccessful = 2,
    InvalidPaymentToken = 3,
    ServiceUnavailable = 4,
    InvalidRequest = 5,
    InvalidConfiguration = 6,
    InternalServerError = 7,
    ErrorDoNotRepeatTransaction = 8
}
