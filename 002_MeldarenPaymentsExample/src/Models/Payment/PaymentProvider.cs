using System.Text.Json.Serialization;

namespace Meldaren.Payments.Example.Models.Payment;

/// <summary>
/// Serialized by name through the string converter, so renaming a member changes the JSON.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PaymentProvider
{
    MeldarenPay = 1
}
