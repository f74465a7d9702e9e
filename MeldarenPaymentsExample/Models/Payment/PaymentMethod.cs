/*
 * Describes one way a payment is funded: the provider, the amount, a payment token or saved card
 * id, the wallet-saving flags, any 3-D Secure challenge reference and answer, and browser and
 * device details.
 */
using System.Text.Json.Serialization;

namespace Meldaren.Payments.Example.Models.Payment;

public sealed class PaymentMethod
{
    /// <summary>
    /// The provider is written to JSON as its name rather than as its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PaymentProvider PaymentProvider { get; set; } = PaymentProvider.MeldarenPay;
    public decimal Amount { get; set; }
    public bool SaveCardToWallet { get; set; }
    public bool SaveRcpCard { get; set; }

    public string? PaymentToken { get; set; }
    public int? CardId { get; set; }

    /// <summary>
    /// Reference and answer of a 3-D Secure challenge, plus optional browser fields sent along with
    /// them.
    /// </summary>
    public string? ThreeDSecureChallengeReference { get; set; }
    public string? ThreeDSecureChallengeResponse { get; set; }
    public ThreeDsOptionalFields? ThreeDSecureChallengeOptionalField { get; set; }

    public DeviceInformation? DeviceInformation { get; set; }
}

public sealed class DeviceInformation
{
    public string? TimeZone { get; set; }
    public string? Capabilities { get; set; }
    public string? ScreenResolution { get; set; }
}

public sealed class ThreeDsOptionalFields
{
    public string? BrowserAcceptHeader { get; set; }
    public string? BrowserLanguage { get; set; }
    public string? BrowserTimeZone { get; set; }
    public string? BrowserUserAgent { get; set; }
    public string? BrowserJavaEnabledVal { get; set; }
    public string? BrowserJavascriptEnabledVal { get; set; }
    public string? BrowserScreenHeight { get; set; }
    public string? BrowserScreenWidth { get; set; }
    public string? BrowserScreenColorDepth { get; set; }
}
