/*
 * Two-value enum separating the payment stage from the wallet stage.
 */
using Meldaren.Payments.Example.Configuration;
using Meldaren.Payments.Example.Infrastructure;
using Meldaren.Payments.Example.Models.Payment;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace Meldaren.Payments.Example.Flow;

public enum ThreeDsStep
{
    Payment,
    Wallet,
}
