/*
 * Holds a pricing quote for memberships: totals due now and recurring, a price breakdown for each
 * membership, and a best option. The best option's action URLs give where to pay and where its 3-D
 * Secure steps post.
 */
namespace Meldaren.Payments.Example.Models.Pricing;

public sealed class MembershipsPricingResponse
{
    public string? TimeStamp { get; set; }
    public string? Signature { get; set; }
    public string? SiteId { get; set; }
    public string? PromotionCode { get; set; }
    public PriceOverviewResponse? Overview { get; set; }
    public List<MembershipPricingResponse>? Memberships { get; set; }
    public BestOptionResponse? BestOption { get; set; }
}

public sealed class BestOptionResponse
{
    public string? Id { get; set; }
    public ActionUrlsResponse? ActionUrls { get; set; }
}

/// <summary>
/// Where the quoted memberships are paid, and where the 3-D Secure rounds of that payment go.
/// </summary>
public sealed class ActionUrlsResponse
{
    /// <summary>
    /// Pay takes the payment, while PayThreeDs and Challenge receive the 3-D Secure steps of that
    /// same payment.
    /// </summary>
    public string? Pay { get; set; }
    public string? PayThreeDs { get; set; }
    public string? Challenge { get; set; }
}

public sealed class PriceOverviewResponse
{
    public PriceDetailResponse? Now { get; set; }
    public PriceDetailResponse? Recurring { get; set; }
}

public sealed class MembershipPricingResponse
{
    public short OrderKey { get; set; }
    public string? Id { get; set; }
    public MembershipPriceBreakdown? Pricing { get; set; }
}

public sealed class MembershipPriceBreakdown
{
    public NowPriceBreakdown? Now { get; set; }
    public RecurringPriceBreakdown? Recurring { get; set; }
}

public sealed class NowPriceBreakdown
{
    public PriceDetailResponse? TotalPrice { get; set; }
}

public sealed class RecurringPriceBreakdown
{
    public PriceDetailResponse? TotalPrice { get; set; }
}

public sealed class PriceDetailResponse
{
    /// <summary>
    /// Amounts stay strings as received, so nothing here parses or rounds them.
    /// </summary>
    public string? Amount { get; set; }
    public string? Currency { get; set; }
}
