namespace Meldaren.Payments.Example.Models.Pricing;

public sealed class MembershipsPricingResponse
{
    public string? TimeStamp { get; set; }
    public string? Signature { get; set; }
    public string? SiteId { get; set; }
    public string? PromotionCode { get; set; }
    public PriceOverviewResponse? Overview { get; set; }
    public List<MembershipPricingResponse>? Memberships { get; set; }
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
    public string? Amount { get; set; }
    public string? Currency { get; set; }
}
