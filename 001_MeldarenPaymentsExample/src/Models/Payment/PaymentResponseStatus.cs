/*
 * Payment outcomes, written in JSON as member names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Meldaren.Payments.Example.Models.Payment;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PaymentResponseStatus
{
    /// <summary>
    /// As the first member it is zero, so an unset status reads as PaymentFailed.
    /// </summary>
    PaymentFailed,
    ThreeDSecureChallengeRequired,
    PaymentSuccessful,
    InvalidPaymentToken,
    ServiceUnavailable,
    InvalidRequest,
    InvalidConfiguration,
    InternalServerError,
    ErrorDoNotRepeatTransaction
}
