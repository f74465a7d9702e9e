/*
 * With no explicit values, the five members number from zero in listed order.
 */
using System.ComponentModel.DataAnnotations;

namespace Meldaren.Payments.Example.Infrastructure;

/// <summary>
/// Target API family for a request.
/// </summary>
public enum ApiEndpoint
{
    Configuration,
    MembershipAggregator,
    Pricing,
    PaymentAggregator,
    MeldarenPay,
}
