/*
 * Settings for hosted card-entry fields and for browser-completed challenges, both held by
 * PaymentDefaults; the two timeouts are the only members with non-default starting values.
 */
using Meldaren.Payments.Example.Models.Payment;

namespace Meldaren.Payments.Example.Configuration;

public sealed class HostedFieldsOptions
{
    public bool Enabled { get; set; }
    public string? MerchantId { get; set; }
    public string? ScriptUrl { get; set; }
    public string? GatewayUrl { get; set; }
    public string? TemplatePath { get; set; }
    public bool AutoOpenBrowser { get; set; }
    /// <summary>
    /// 300 seconds is five minutes, and the challenge wait below uses the same.
    /// </summary>
    public int TokenCallbackTimeoutSeconds { get; set; } = 300;
}

public sealed class ThreeDsChallengeOptions
{
    public bool AutoLaunchBrowser { get; set; }
    public int CallbackTimeoutSeconds { get; set; } = 300;
}
