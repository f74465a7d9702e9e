namespace Meldaren.Payments.Example.Infrastructure;

/// <summary>
/// Target API family for a request.
/// Each value matches a URL property of EndpointOptions by name.
/// </summary>
public enum ApiEndpoint
{
    Configuration = 0,
    MembershipAggregator = 1,
    Pricing = 2,
    PaymentAggregator = 3,
    MeldarenPay = 4
}
