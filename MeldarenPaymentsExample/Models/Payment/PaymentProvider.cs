/*
 * Serialized by name; the one member is 1, so zero matches none.
 */
using System.Text.Json.Serialization;

namespace Meldaren.Payments.Example.Models.Payment;

/// <summary>
/// Known payment providers.
/// Serialized by name through the string converter, so renaming a member changes the JSON.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PaymentProvider
{
    MeldarenPay = 1
}
