/*
 * Defines the JSON shapes that pass between the flow endpoints and the browser.
 * FlowSnapshotDto.From copies the shared FlowState, the last payment and wallet responses and the
 * first pending 3-D Secure challenge into one object for the page. The small request classes carry
 * the payment token or saved card id that the browser sends.
 */
using System.Net;
using Meldaren.Payments.Example.Infrastructure;
using Meldaren.Payments.Example.Models.Membership;
using Meldaren.Payments.Example.Models.Payment;
using Meldaren.Payments.Example.Models.Pricing;
using Meldaren.Payments.Example.Models.Wallet;

namespace Meldaren.Payments.Example.Flow;

public sealed class FlowSnapshotDto
{
    /// <summary>
    /// The first pending challenge is the one shown, with a URL a browser can open.
    /// </summary>
    public static FlowSnapshotDto From(FlowState state, string baseUrl, List<ThreeDsChallengeDto> challenges)
    {
        // With an empty list, PendingChallenge stays null. With several challenges, only the first
        // is summarised.
        var pending = challenges.FirstOrDefault();
        // A snapshot built here keeps the defaults for the properties it does not set: no logs,
        // both wallet flags false, and hosted fields disabled.
        return new FlowSnapshotDto
        {
            State = new FlowStateDto
            {
                MemberId = state.PrimaryMemberId,
                SalesInvoiceIds = state.SalesInvoiceIds.ToArray(),
                MembershipSelection = state.SelectedMembership!,
                MembershipOptions = state.MembershipOptions.ToList(),
                Pricing = state.PricingQuote,
                MemberAccount = state.MemberAccount
            },
            LastPayment = state.LastPaymentResponse,
            LastWallet = state.LastWalletResponse,
            PendingChallenge = pending is null ? null : new ChallengeSummaryDto
            {
                Step = pending.Step.ToString(),
                ChallengeId = pending.ChallengeId.ToString(),
                ChallengeUrl = $"{baseUrl}/3ds/challenge?challengeId={pending.ChallengeId}"
            }
        };
    }

    public FlowStateDto State { get; init; } = new();
    public PaymentResponse? LastPayment { get; init; }
    public AddOrVerifyCardResponse? LastWallet { get; init; }
    public ChallengeSummaryDto? PendingChallenge { get; init; }
    public IReadOnlyList<FlowLogEntry> Logs { get; init; } = [];
    public bool WalletConfigured { get; init; }
    public bool WalletCompleted { get; init; }
    public HostedFieldsClientConfig HostedFields { get; init; } = new();
}

public sealed class FlowStateDto
{
    public int? MemberId { get; init; }
    public int[] SalesInvoiceIds { get; init; } = [];
    public MembershipTypeOption MembershipSelection { get; init; }
    public IReadOnlyList<MembershipTypeOption> MembershipOptions { get; init; } = [];
    public MembershipsPricingResponse? Pricing { get; init; }
    public MemberAccountCreatedResponse? MemberAccount { get; init; }
}

public sealed class ChallengeSummaryDto
{
    public string? Step { get; init; }
    public string? ChallengeId { get; init; }
    public string? ChallengeUrl { get; init; }
}

public sealed class HostedFieldsClientConfig
{
    public bool Enabled { get; init; }
    public string? MerchantId { get; init; }
    public string? ScriptUrl { get; init; }
    public string? GatewayUrl { get; init; }
}

public sealed record ThreeDsChallengeDto(Guid ChallengeId, ThreeDsStep Step, string? Reference, string? ChallengeUrl, Dictionary<string, string> BrowserFields);

/// <summary>
/// Carries a failed call together with the step and endpoint it came from, and a snapshot of the
/// flow at that moment.
/// </summary>
public sealed record PaymentErrorResponseDto(HttpStatusCode StatusCode, string Message, string? RawResponse, int Step, string Endpoint, string CorrelationId, FlowSnapshotDto State);

public sealed record FlowLogEntry(DateTimeOffset Timestamp, string Level, string Message);

public sealed class PaymentRequestDto
{
    /// <summary>
    /// A payment supplies either a payment token or the id of a card already saved in the wallet.
    /// </summary>
    public string? PaymentToken { get; set; }
    public int? CardId { get; set; }
}

public sealed class WalletRequestDto
{
    public string? PaymentToken { get; set; }
}
