/*
 * Mutable settings for a payment: a token or card id, card-saving flags, device data, optional 3-D
 * Secure fields, and nested hosted-field and challenge options.
 */
using System.ComponentModel.DataAnnotations;
using Meldaren.Payments.Example.Infrastructure;
using Meldaren.Payments.Example.Models.Payment;

namespace Meldaren.Payments.Example.Configuration;

public sealed class PaymentDefaults
{
    public string? PaymentToken { get; set; }

    public int? CardId { get; set; }

    public bool SaveCardToWallet { get; set; }

    public bool SaveRcpCard { get; set; }

    /// <summary>
    /// Starts true, so prompting stays on unless configuration sets it false.
    /// </summary>
    public bool PromptForThreeDsResponse { get; set; } = true;

    public DeviceInformation? DeviceInformation { get; set; }

    public ThreeDsOptionalFields? ThreeDs { get; set; }

    public HostedFieldsOptions? HostedFields { get; set; }

    public ThreeDsChallengeOptions? ThreeDsChallenge { get; set; }

    public bool ForceFreshHostedToken { get; set; }
}
