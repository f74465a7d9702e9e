/*
 * Separates the payment's host round and its later challenge rounds from the wallet stage.
 */
using Meldaren.Payments.Example.Configuration;
using Meldaren.Payments.Example.Infrastructure;
using Meldaren.Payments.Example.Models.Payment;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace Meldaren.Payments.Example.Flow;

/// <summary>
/// Tells which step a pending 3-D Secure challenge belongs to.
/// </summary>
public enum ThreeDsStep
{
    Host = 2,
    Payment = 0,
    Wallet = 1
}
