/*
 * Shapes the configuration for endpoints, authentication, default headers and flow defaults.
 */
using System.Collections.Generic;

namespace Meldaren.Payments.Example.Configuration;

public sealed class PaymentGuideOptions
{
    /// <summary>
    /// The top-level sections are created here, so they are non-null even when nothing is bound to
    /// them.
    /// </summary>
    public EndpointOptions Endpoints { get; set; } = new();

    public AuthenticationOptions Authentication { get; set; } = new();

    /// <summary>
    /// Built with a case-insensitive comparer, so header names that differ only in case address the
    /// same entry.
    /// </summary>
    public Dictionary<string, string> DefaultHeaders { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public FlowDefaults Flow { get; set; } = new();
}

public sealed class EndpointOptions
{
    /// <summary>
    /// These null! defaults set nothing in code; each value has to come from configuration.
    /// </summary>
    public string Configuration { get; set; } = null!;
    public string MembershipAggregator { get; set; } = null!;
    public string Pricing { get; set; } = null!;
    public string PaymentAggregator { get; set; } = null!;
    public string MeldarenPay { get; set; } = null!;
}

public sealed class AuthenticationOptions
{
    public string Scheme { get; set; } = null!;

    public string Token { get; set; } = null!;
}

public sealed class FlowDefaults
{
    public string SiteId { get; set; } = null!;

    public string MemberTypeTagKey { get; set; } = null!;

    public string MembershipDurationTagKey { get; set; } = null!;

    public string MembershipDurationFilter { get; set; } = null!;

    public string MembershipTypeTagKey { get; set; } = null!;

    /// <summary>
    /// Unlike the top-level sections, these nested sections start as null until configuration fills
    /// them.
    /// </summary>
    public TemplatePaths Templates { get; set; } = null!;

    public PricingDefaults Pricing { get; set; } = null!;

    public PaymentDefaults Payment { get; set; } = null!;

    public WalletDefaults Wallet { get; set; } = null!;
}

public sealed class TemplatePaths
{
    public string MembershipTypesByTagGroup { get; set; } = null!;

    public string PricingRequest { get; set; } = null!;

    public string CreateAccount { get; set; } = null!;

    public string WalletCard { get; set; } = null!;
}

public sealed class PricingDefaults
{
    /// <summary>
    /// Code defaults used when configuration leaves them unset: the start-date flag on and an
    /// offset of 0 days.
    /// </summary>
    public bool AutoSetStartDate { get; set; } = true;

    public int StartDateOffsetDays { get; set; } = 0;
}
