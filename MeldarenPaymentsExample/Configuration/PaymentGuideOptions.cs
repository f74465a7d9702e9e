/*
 * Shapes the configuration for endpoints, authentication, default headers and flow defaults.
 */
using System.Collections.Generic;
using Meldaren.Payments.Example.Models.Payment;

namespace Meldaren.Payments.Example.Configuration;

/// <summary>
/// Root of the settings tree, with endpoints, authentication, default headers and flow defaults as
/// its four branches.
/// </summary>
public sealed class PaymentGuideOptions
{
    public const string SectionName = "PaymentGuide";

    /// <summary>
    /// The top-level sections are created here, so they are non-null even when nothing is bound to
    /// them.
    /// </summary>
    public EndpointOptions Endpoints { get; set; } = new();

    public AuthenticationOptions Authentication { get; set; } = new();

    /// <summary>
    /// Header names compare ordinally and ignore case. Setting "x-id" through the indexer after
    /// "X-Id" therefore replaces the same entry rather than adding a second one.
    /// </summary>
    public Dictionary<string, string> DefaultHeaders { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public FlowDefaults Flow { get; set; } = new();
}

public sealed class EndpointOptions
{
    /// <summary>
    /// Each base URL has no default and stays null unless configuration supplies it.
    /// </summary>
    public string? Configuration { get; set; }
    public string? MembershipAggregator { get; set; }
    public string? Pricing { get; set; }
    public string? PaymentAggregator { get; set; }
    public string? MeldarenPay { get; set; }
}

public sealed class AuthenticationOptions
{
    /// <summary>
    /// The scheme is "Bearer" unless overridden, while the token stays null until it is set.
    /// </summary>
    public string Scheme { get; set; } = "Bearer";
    public string? Token { get; set; }
}

public sealed class FlowDefaults
{
    public string? SiteId { get; set; }

    /// <summary>
    /// All four nested default groups are created here, so reading them never meets null, while the
    /// tag keys below stay null unless set.
    /// </summary>
    public TemplatePaths Templates { get; set; } = new();

    public PricingDefaults Pricing { get; set; } = new();

    public PaymentDefaults Payment { get; set; } = new();

    public WalletDefaults Wallet { get; set; } = new();

    public string? MemberTypeTagKey { get; set; }

    public string? MembershipDurationTagKey { get; set; }

    public string? MembershipDurationFilter { get; set; }

    public string? MembershipTypeTagKey { get; set; }
}

public sealed class TemplatePaths
{
    public string? MembershipTypesByTagGroup { get; set; }
    public string? PricingRequest { get; set; }
    public string? CreateAccount { get; set; }
    public string? WalletCard { get; set; }
}

public sealed class PricingDefaults
{
    /// <summary>
    /// By default the start date is set automatically with an offset of 0 days. The int accepts
    /// negative values, and nothing here limits its range.
    /// </summary>
    public bool AutoSetStartDate { get; set; } = true;
    public int StartDateOffsetDays { get; set; } = 0;
}

/*
 * Mutable settings for a payment: a token or card id, card-saving flags, device data, optional 3-D
 * Secure fields, and nested hosted-field and challenge options.
 */
public sealed class PaymentDefaults
{
    /// <summary>
    /// Both the token and the card id are nullable and unset by default, so neither takes
    /// precedence until one of them is configured.
    /// </summary>
    public string? PaymentToken { get; set; }
    public int? CardId { get; set; }
    public bool SaveCardToWallet { get; set; }
    public bool SaveRcpCard { get; set; }
    /// <summary>
    /// Prompting for the 3-D Secure response is on unless configuration turns it off.
    /// </summary>
    public bool PromptForThreeDsResponse { get; set; } = true;
    public DeviceInformation DeviceInformation { get; set; } = new();
    public ThreeDsOptionalFields ThreeDs { get; set; } = new();

    public HostedFieldsOptions HostedFields { get; set; } = new();

    public ThreeDsChallengeOptions ThreeDsChallenge { get; set; } = new();
    /// <summary>
    /// Defaults to true, so a new hosted token is requested unless configuration disables it.
    /// </summary>
    public bool ForceFreshHostedToken { get; set; } = true;
}

/*
 * Two wallet sample switches, both false unless configuration sets them.
 */
public sealed class WalletDefaults
{
    public bool RunWalletSample { get; set; } = false;
    public bool SetDefaultRcpCard { get; set; } = false;
}

public sealed class HostedFieldsOptions
{
    /// <summary>
    /// Hosted fields are enabled and open the browser by default, while the merchant id, script,
    /// gateway and template paths start as null.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string? MerchantId { get; set; }
    public string? ScriptUrl { get; set; }
    public string? GatewayUrl { get; set; }
    public bool AutoOpenBrowser { get; set; } = true;
    /// <summary>
    /// The wait for the token callback is 240 seconds (four minutes) by default; no range is
    /// enforced here.
    /// </summary>
    public int TokenCallbackTimeoutSeconds { get; set; } = 240;
    public string? TemplatePath { get; set; }
}

public sealed class ThreeDsChallengeOptions
{
    public bool AutoLaunchBrowser { get; set; } = true;
    /// <summary>
    /// The challenge callback wait defaults to 180 seconds, which is three minutes.
    /// </summary>
    public int CallbackTimeoutSeconds { get; set; } = 180;
}
