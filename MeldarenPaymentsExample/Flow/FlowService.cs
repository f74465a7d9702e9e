/*
 * Drives the membership purchase sample against remote APIs and records its progress in a shared
 * FlowState. InitializeAsync clears results and loads the tag groups and membership options.
 * RunPaymentAsync needs the pricing quote's pay URL, and RunWalletSampleAsync needs a created
 * member account. A 3-D Secure step yields a PendingThreeDsChallenge, which CompleteThreeDsAsync
 * removes from the pending collection and resends. ToDto and GetPendingChallenge only read this
 * state.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Meldaren.Payments.Example.Configuration;
using Meldaren.Payments.Example.Models.Membership;
using Meldaren.Payments.Example.Models.Payment;
using Meldaren.Payments.Example.Models.Pricing;
using Meldaren.Payments.Example.Models.Wallet;

namespace Meldaren.Payments.Example.Flow;

/// <summary>
/// Coordinates sequential API calls for the sample flow and exposes the snapshot consumed by the UI.
/// </summary>
public sealed partial class FlowService
{
    /// <summary>
    /// Web defaults with indented output and camelCase names; the enum converter writes enums as
    /// camelCase strings, so ThreeDsStep.Host appears as "host" rather than a number.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
        }
    };

    public async Task<PendingThreeDsChallenge?> RunPaymentAsync(PaymentRequestDto requestDto, string baseUrl, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(requestDto);
        ArgumentNullException.ThrowIfNull(baseUrl);

        var request = await BuildPaymentRequestAsync(requestDto, cancellationToken);
        var endpoint = _state.PricingQuote?.BestOption?.ActionUrls?.Pay
                       ?? throw new InvalidOperationException("Run the price lookup before attempting a payment.");

        _logger.LogInformation("Running payment with provider {Provider} to {Endpoint}", request.PaymentProvider, endpoint);

        // The initial send passes 0; CompleteThreeDsAsync later resends the same request with 1
        // for the host step and 2 otherwise.
        var result = await SendPaymentAsync(endpoint, request, 0, setDefaultRcpCard: false, cancellationToken);

        // State is overwritten only when a response came back, so an exchange without one keeps
        // the previous payment result and reference.
        if (result.Response is not null)
        {
            _state.LastPaymentResponse = result.Response;
            _state.LastPaymentProviderReference = result.Reference;
        }

        return result.Challenge;
    }

    public async Task<PendingThreeDsChallenge?> RunWalletSampleAsync(string paymentToken, string baseUrl, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(paymentToken);
        ArgumentNullException.ThrowIfNull(baseUrl);

        var memberId = _state.PrimaryMemberId;
        if (memberId is null)
        {
            throw new InvalidOperationException("Create a member account before exercising the wallet API.");
        }

        var request = _walletTemplate.Create(memberId.Value, memberId.Value, paymentToken);
        var endpoint = CombineUrl(BuildEndpointUrl(baseUrl, MemberRequestApiKey, Options.Endpoints.MeldarenPay, "/api/wallet/addOrVerifyCard"));

        return await SendWalletRequestAsync(endpoint, request, setDefaultRcpCard: true, cancellationToken);
    }

    public async Task<(bool Success, PendingThreeDsChallenge? NextChallenge)> CompleteThreeDsAsync(Guid challengeId, string? payload, string baseUrl, CancellationToken cancellationToken)
    {
        // The challenge is removed before anything is resent, so a second completion for the same
        // id throws here even if the resend below fails.
        if (!_pendingChallenges.TryRemove(challengeId, out var challenge))
        {
            throw new InvalidOperationException("Unknown or completed 3DS challenge requested.");
        }

        // A challenge with no wallet request takes the payment path, and its saved
        // PayInvoicesRequest is resent to the URL for the current step.
        if (challenge.WalletRequest is null)
        {
            var paymentRequest = challenge.PaymentRequest ?? throw new InvalidOperationException("Payment challenge data is unavailable.");
            foreach (var method in paymentRequest.PaymentMethods ?? [])
            {
                method.ThreeDSecureChallengeReference = challenge.Reference;
                method.ThreeDSecureChallengeResponse = payload;
            }

            // The host step uses the payment's 3DS action and falls back to the plain payment
            // action; any other step posts to the challenge action.
            var endpoint = challenge.Step == ThreeDsStep.Host
                ? ResolveHttpEndpoint(paymentRequest.PaymentThreeDsAction ?? paymentRequest.PaymentAction, "Payment 3DS host endpoint")
                : ResolveHttpEndpoint(paymentRequest.ChallengeAction, "Payment 3DS challenge endpoint");

            var result = await SendPaymentAsync(endpoint, paymentRequest, challenge.Step == ThreeDsStep.Host ? 1 : 2, setDefaultRcpCard: false, cancellationToken);
            if (result.Response is not null)
            {
                _state.LastPaymentResponse = result.Response;
                _state.LastPaymentProviderReference = result.Reference;
            }

            // Success needs a response marked successful and no further challenge; a new challenge
            // is passed back for another round.
            return (result.Response?.Success == true && result.Challenge is null, result.Challenge);
        }
        challenge.WalletRequest["threeDSecureChallengeReference"] = challenge.Reference;
        challenge.WalletRequest["threeDSecureChallengeResponse"] = payload;
        var response = await SendWalletRequestAsync(challenge.WalletEndpoint!, challenge.WalletRequest!, challenge.SetDefaultRcpCard, cancellationToken);
        // On the wallet path, a null result means no further challenge, and that is reported as
        // success.
        return (response is null, response);
    }

    /// <summary>
    /// Browser field keys go into a case-insensitive dictionary, so two keys that differ only in
    /// case make ToDictionary throw.
    /// </summary>
    public FlowSnapshotDto ToDto(string baseUrl) => FlowSnapshotDto.From(_state, baseUrl, _pendingChallenges.Values.Select(ch => new ThreeDsChallengeDto(
		ChallengeId: ch.Id,
		Step: ch.Step,
		Reference: ch.Reference,
		ChallengeUrl: ch.ChallengeUrl,
		BrowserFields: ch.Fields.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase))).ToList());

	/// <summary>
	/// With an id, returns that challenge or null; without one, returns whichever pending challenge
	/// the collection enumerates first, or null.
	/// </summary>
	public PendingThreeDsChallenge? GetPendingChallenge(Guid? challengeId = default) => challengeId.HasValue ? _pendingChallenges.GetValueOrDefault(challengeId.Value) : _pendingChallenges.Values.FirstOrDefault();

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // Earlier results are cleared before reloading; MembershipOptions, PricingQuoteRaw and
        // SelectedMembership are left as they are.
        _state.MemberTypeTags = null;
        _state.MembershipDurationTags = null;
        _state.MembershipTypeTags = null;
        _state.PricingQuote = null;
        _state.MemberAccount = null;
        _state.LastPaymentResponse = null;
        _state.LastPaymentProviderReference = null;

        await LoadTagGroupAsync(Options.Flow.MemberTypeTagKey, cancellationToken, values => _state.MemberTypeTags = values);

        await LoadTagGroupAsync(Options.Flow.MembershipDurationTagKey, cancellationToken, values => _state.MembershipDurationTags = values, filters: Options.Flow.MembershipDurationFilter);

        // Once membership options exist they are kept and the type tag group is not reloaded, so
        // MembershipTypeTags stays cleared on later runs.
        if (_state.MembershipOptions.Any())
        {
            return;
        }

        await LoadTagGroupAsync(Options.Flow.MembershipTypeTagKey, cancellationToken, values => _state.MembershipTypeTags = values);

        _state.MembershipOptions.Clear();
        _state.MembershipOptions.AddRange(EnumerateMembershipOptions(_state.MembershipTypeTags?.Values));
    }
}
