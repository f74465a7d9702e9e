/*
 * The calling half of FlowService: it loads the request templates, sends the tag group, pricing,
 * account, payment and wallet requests through ApiInvoker, and turns 3-D Secure answers into
 * pending challenges.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Meldaren.Payments.Example.Configuration;
using Meldaren.Payments.Example.Infrastructure;
using Meldaren.Payments.Example.Models.Membership;
using Meldaren.Payments.Example.Models.Payment;
using Meldaren.Payments.Example.Models.Pricing;
using Meldaren.Payments.Example.Models.Wallet;
using Meldaren.Payments.Example.Services.Http;
using Microsoft.Extensions.Options;

namespace Meldaren.Payments.Example.Flow;

public sealed partial class FlowService
{
    /// <summary>
    /// nameof makes this the text MeldarenPay, and it follows any rename of
    /// EndpointOptions.MeldarenPay.
    /// </summary>
    private const string MemberRequestApiKey = nameof(EndpointOptions.MeldarenPay);

    private readonly ApiInvoker _apiInvoker;
    private readonly JsonTemplateLoader _templateLoader;
    private readonly FlowState _state;
    private readonly ILogger<FlowService> _logger;
    private readonly WalletCardTemplate _walletTemplate;
    /// <summary>
    /// Holds the 3-D Secure challenges issued by the payment and wallet sends, each under its own
    /// new Guid Id. A concurrent dictionary lets overlapping requests add entries without
    /// corrupting it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PendingThreeDsChallenge> _pendingChallenges = new();

    public FlowService(ApiInvoker apiInvoker, JsonTemplateLoader templateLoader, IOptions<PaymentGuideOptions> options, FlowState state, ILogger<FlowService> logger)
    {
        _apiInvoker = apiInvoker;
        _templateLoader = templateLoader;
        // Options is assigned before the wallet template below, because that line reads
        // Options.Flow.Templates.
        Options = options.Value;
        _state = state;
        _logger = logger;
        // The Lazy inside WalletCardTemplate defers reading the template until the first Create. A
        // missing WalletCard setting therefore throws at that point, not here.
        _walletTemplate = new WalletCardTemplate(templateLoader, Options.Flow.Templates.WalletCard);
    }

    private PaymentGuideOptions Options { get; }

    /// <summary>
    /// Loads the MembershipTypesByTagGroup template, sets the group key and filters, posts it to
    /// the membership aggregator and passes the parsed groups to setter. A failed call throws
    /// inside Read before setter runs, so the caller's state is not touched.
    /// </summary>
    private async Task LoadTagGroupAsync(string? key, CancellationToken cancellationToken, Action<TagGroupValues> setter, string? filters = null)
    {
        var body = await LoadTemplateAsync(Options.Flow.Templates.MembershipTypesByTagGroup, cancellationToken);
        // A null key or filters is written as a JSON null property, which replaces any value the
        // template held.
        body["tagGroupKey"] = key;
        body["filters"] = filters;

        var result = await _apiInvoker.PostAsync(ApiEndpoint.MembershipAggregator, "api/membershipTypes/byTagGroup", body, cancellationToken);
        // The label shows up in Read's errors, e.g. a key of adult fails as "Tag group 'adult'
        // failed: ..." with the upstream error.
        setter(Read<TagGroupValues>(result, $"Tag group '{key}'"));
    }

    /// <summary>
    /// Each type tag becomes an option at the first duration's price level, numbered from 1.
    /// </summary>
    private IEnumerable<MembershipTypeOption> EnumerateMembershipOptions(IEnumerable<TagValue>? values) =>
        (values ?? []).Select((value, index) => new MembershipTypeOption
        {
            Id = value.Key,
            OrderKey = index + 1,
            PriceLevelId = _state.MembershipDurationTags?.FirstTagKey
        }).ToList();

    /// <summary>
    /// Prices the selected membership, creates the member account once per started flow, and
    /// builds the payment for its sales invoices at the quoted amount.
    /// </summary>
    private async Task<PayInvoicesRequest> BuildPaymentRequestAsync(PaymentRequestDto dto, CancellationToken cancellationToken)
    {
        // An earlier selection wins, then the first loaded option. An empty option list with no
        // selection throws.
        var selection = _state.SelectedMembership ?? _state.MembershipOptions.FirstOrDefault()
            ?? throw new InvalidOperationException("Start the flow to load membership options before paying.");
        // Writing the choice back makes a fallback option the remembered selection for later
        // calls.
        _state.SetSelectedMembership(selection);

        var pricingBody = await LoadTemplateAsync(Options.Flow.Templates.PricingRequest, cancellationToken);
        pricingBody["siteId"] = Options.Flow.SiteId;
        // When this setting is off, no startDate is set here, and whatever the template holds is
        // sent.
        if (Options.Flow.Pricing.AutoSetStartDate)
        {
            // The date is today's UTC date plus the configured offset, in invariant yyyy-MM-dd
            // form. An offset of 3 gives the UTC date three days ahead.
            pricingBody["startDate"] = DateTime.UtcNow.Date.AddDays(Options.Flow.Pricing.StartDateOffsetDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        // Only the selected membership is priced, and it replaces any memberships list in the
        // template.
        pricingBody["memberships"] = new JsonArray(new JsonObject
        {
            ["orderKey"] = selection.OrderKey,
            ["id"] = selection.Id,
            ["priceLevelId"] = selection.PriceLevelId
        });
        // Read throws on failure before either assignment below, so a failed lookup leaves the
        // previous quote in state.
        var pricingResult = await _apiInvoker.PostAsync(ApiEndpoint.Pricing, "api/pricing/memberships", pricingBody, cancellationToken);
        _state.PricingQuote = Read<MembershipsPricingResponse>(pricingResult, "Price lookup");
        _state.PricingQuoteRaw = pricingResult.RawBody;

        // When PrimaryMemberId already has a value, no account is created, and the payment is
        // built for that existing member.
        if (_state.PrimaryMemberId is null)
        {
            var accountBody = await LoadTemplateAsync(Options.Flow.Templates.CreateAccount, cancellationToken);
            accountBody["siteId"] = Options.Flow.SiteId;
            // The template needs a members array holding at least one object, or these indexers
            // throw. Only the first member gets the membership. startDate is deep-cloned because a
            // JsonNode can have only one parent, and this one already sits in pricingBody.
            accountBody["members"]![0]!["memberships"] = new JsonArray(new JsonObject
            {
                ["id"] = selection.Id,
                ["priceLevelId"] = selection.PriceLevelId,
                ["startDate"] = pricingBody["startDate"]?.DeepClone()
            });
            var accountResult = await _apiInvoker.PostAsync(ApiEndpoint.MembershipAggregator, "api/members/account", accountBody, cancellationToken);
            _state.MemberAccount = Read<MemberAccountCreatedResponse>(accountResult, "Account creation");
        }

        var defaults = Options.Flow.Payment;
        // A quote with no BestOption leaves all three action URLs null.
        var actions = _state.PricingQuote.BestOption?.ActionUrls;
        return new PayInvoicesRequest
        {
            MemberId = _state.PrimaryMemberId ?? throw new InvalidOperationException("Account creation returned no member."),
            SalesInvoiceIds = _state.SalesInvoiceIds.ToArray(),
            PaymentMethods =
            [
                new PaymentMethod
                {
                    // The amount is the quote's current total, parsed with the invariant culture:
                    // "49.00" becomes 49.00m. A missing amount becomes 0, and a non-numeric one
                    // throws FormatException. Of token and card, the one given in the dto is sent.
                    // A configured default is used only when the dto gives neither: a dto with
                    // just a CardId sends that card and no token.
                    Amount = decimal.Parse(_state.PricingQuote.Overview?.Now?.Amount ?? "0", CultureInfo.InvariantCulture),
                    PaymentToken = dto.PaymentToken ?? (dto.CardId is null ? defaults.PaymentToken : null),
                    CardId = dto.CardId ?? (dto.PaymentToken is null ? defaults.CardId : null),
                    SaveCardToWallet = defaults.SaveCardToWallet,
                    SaveRcpCard = defaults.SaveRcpCard,
                    DeviceInformation = defaults.DeviceInformation,
                    ThreeDSecureChallengeOptionalField = defaults.ThreeDs
                }
            ],
            PaymentAction = actions?.Pay,
            PaymentThreeDsAction = actions?.PayThreeDs,
            ChallengeAction = actions?.Challenge
        };
    }

    /// <summary>
    /// Stage 0 is the first send, whose failures are payment errors; later stages are 3-D Secure
    /// rounds. A challenge answer is kept as pending: the host step at stage 0, the payment step after.
    /// </summary>
    private async Task<(PaymentResponse? Response, string? Reference, PendingThreeDsChallenge? Challenge)> SendPaymentAsync(
        string endpoint, PayInvoicesRequest request, int stage, bool setDefaultRcpCard, CancellationToken cancellationToken)
    {
        // The ! assumes serialization yields a node, which a non-null request object does.
        var result = await _apiInvoker.PostAsync(ApiEndpoint.PaymentAggregator, endpoint, JsonSerializer.SerializeToNode(request, SerializerOptions)!, cancellationToken);
        // A body that is not a JSON object leaves response null, and the check below treats that
        // as failure.
        var response = result.Body is JsonObject body ? body.Deserialize<PaymentResponse>(SerializerOptions) : null;

        // Only these two statuses count as success. Any other status, or none, throws even when
        // the HTTP call itself succeeded.
        if (!result.Success || response?.ResponseStatus is not (PaymentResponseStatus.PaymentSuccessful or PaymentResponseStatus.ThreeDSecureChallengeRequired))
        {
            // A result with no status code is reported as BadGateway. The message prefers the
            // parsed payment message, then the result's error, then its message.
            var status = result.StatusCode ?? HttpStatusCode.BadGateway;
            var message = response?.Message ?? result.Error ?? result.Message ?? "Payment request failed.";
            if (stage == 0)
            {
                // First-send failures carry the raw body, so callers can show the upstream
                // content.
                throw new PaymentGuideException(status, message, result.RawBody);
            }

            // In later rounds, a 404 gets its own exception type, so callers can tell it apart
            // from other 3-D Secure failures by type.
            throw status == HttpStatusCode.NotFound ? new ThreeDsNotFoundException(message) : new ThreeDsException(status, message);
        }

        PendingThreeDsChallenge? challenge = null;
        // response cannot be null here, because the status check above has already passed.
        if (response.ResponseStatus == PaymentResponseStatus.ThreeDSecureChallengeRequired)
        {
            // Step records which round issued the challenge: Host after the first send, Payment
            // after any later one. Reference and PaymentProviderReference both get the provider's
            // reference, and the request that was sent is stored with the challenge.
            challenge = new PendingThreeDsChallenge
            {
                Id = Guid.NewGuid(),
                Step = stage == 0 ? ThreeDsStep.Host : ThreeDsStep.Payment,
                ChallengeUrl = response.ThreeDSecureChallengeUrl,
                Fields = response.ThreeDSecureChallengeFields ?? [],
                Reference = response.PaymentProviderReference,
                PaymentProviderReference = response.PaymentProviderReference,
                PaymentRequest = request
            };
            _pendingChallenges[challenge.Id] = challenge;
        }

        // On success the Challenge element is null, and Reference equals the provider reference in
        // both cases.
        return (response, response.PaymentProviderReference, challenge);
    }

    /// <summary>
    /// Posts a wallet request to the MeldarenPay endpoint and records the parsed answer in state.
    /// It then either stores and returns a wallet challenge, or, once no challenge is needed, may
    /// make the card the default RCP card and returns null.
    /// </summary>
    private async Task<PendingThreeDsChallenge?> SendWalletRequestAsync(string endpoint, JsonObject request, bool setDefaultRcpCard, CancellationToken cancellationToken)
    {
        var result = await _apiInvoker.PostAsync(ApiEndpoint.MeldarenPay, endpoint, request, cancellationToken);
        // A failed call throws inside Read, so LastWalletResponse changes only on a successful
        // answer.
        var response = Read<AddOrVerifyCardResponse>(result, "Wallet request");
        _state.LastWalletResponse = response;

        // A challenge is recognised only by a non-blank challenge URL. Neither the response code
        // nor any status is consulted.
        if (!string.IsNullOrWhiteSpace(response.ThreeDSecureChallengeUrl))
        {
            // The endpoint, request and default-card flag are stored with the challenge, alongside
            // the Wallet step.
            var challenge = new PendingThreeDsChallenge
            {
                Id = Guid.NewGuid(),
                Step = ThreeDsStep.Wallet,
                ChallengeUrl = response.ThreeDSecureChallengeUrl,
                Fields = response.ThreeDSecureChallengeFields ?? [],
                Reference = response.PaymentProviderReference,
                PaymentProviderReference = response.PaymentProviderReference,
                WalletRequest = request,
                WalletEndpoint = endpoint,
                SetDefaultRcpCard = setDefaultRcpCard
            };
            _pendingChallenges[challenge.Id] = challenge;
            // Returning here means the default card is not set while a challenge is open.
            return challenge;
        }

        // Both the caller's flag and the Wallet.SetDefaultRcpCard setting must be true.
        if (setDefaultRcpCard && Options.Flow.Wallet.SetDefaultRcpCard)
        {
            // memberId is deep-cloned because the node still belongs to request. cardId comes from
            // the wallet answer and may be null.
            var body = new JsonObject { ["memberId"] = request["memberId"]?.DeepClone(), ["cardId"] = response.CardId };
            var defaultResult = await _apiInvoker.PostAsync(ApiEndpoint.MeldarenPay, "api/wallet/setDefaultRcpCard", body, cancellationToken);
            // A failed default-card call throws here, after the card itself has been added.
            var defaultCard = Read<DefaultRcpCardResponse>(defaultResult, "Default RCP card request");
            _logger.LogInformation("Card {RcpCardId} is the default RCP card (verified: {Verified})", defaultCard.RcpCardId, defaultCard.Verified);
        }

        return null;
    }

    /// <summary>
    /// A configured URL may be relative to the app's own base URL.
    /// </summary>
    private static (string BaseUrl, string Path) BuildEndpointUrl(string baseUrl, string key, string? configuredUrl, string path)
    {
        if (string.IsNullOrWhiteSpace(configuredUrl))
        {
            // Null, empty and whitespace-only settings all throw, and the message names the
            // endpoint key.
            throw new InvalidOperationException($"Endpoint '{key}' is not configured.");
        }

        // A relative configuredUrl is resolved against baseUrl, and an absolute one replaces it.
        // With a base ending in /app/, pay/ resolves to /app/pay/; without that trailing slash,
        // the last base segment is replaced. The path is returned unchanged, and a baseUrl that is
        // not absolute makes new Uri throw.
        return (new Uri(new Uri(baseUrl), configuredUrl).ToString(), path);
    }

    /// <summary>
    /// Exactly one slash joins the parts, e.g. "a/" and "/b" give "a/b". The joined text is then
    /// checked under the label "Wallet endpoint".
    /// </summary>
    private static string CombineUrl((string BaseUrl, string Path) url) =>
        ResolveHttpEndpoint(url.BaseUrl.TrimEnd('/') + "/" + url.Path.TrimStart('/'), "Wallet endpoint");

    /// <summary>
    /// Only absolute http or https URLs pass, returned in Uri's normalised form. Null, relative or
    /// other-scheme input throws with the given description.
    /// </summary>
    private static string ResolveHttpEndpoint(string? url, string description) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri.ToString()
            : throw new InvalidOperationException($"{description} is not available.");

    /// <summary>
    /// A null template name throws before the loader is called.
    /// </summary>
    private async Task<JsonObject> LoadTemplateAsync(string? template, CancellationToken cancellationToken) =>
        await _templateLoader.LoadAsync(template ?? throw new InvalidOperationException("A flow template is not configured."), cancellationToken);

    /// <summary>
    /// An upstream failure throws with the upstream message.
    /// </summary>
    private static T Read<T>(ApiResult result, string what) =>
        result.Success && result.Body is not null
            ? result.Body.Deserialize<T>(SerializerOptions) ?? throw new InvalidOperationException($"{what} returned no data.")
            : throw new InvalidOperationException($"{what} failed: {result.Error ?? result.Message}");

    /// <summary>
    /// The WalletCard template, read once and copied for each request.
    /// </summary>
    private sealed class WalletCardTemplate(JsonTemplateLoader loader, string? template)
    {
        /// <summary>
        /// The default Lazy mode runs the load once, even with concurrent callers. GetResult blocks
        /// the first caller until the load ends. If the load throws, Lazy caches that exception and
        /// rethrows it on every later Create.
        /// </summary>
        private readonly Lazy<JsonObject> _template = new(() =>
            loader.LoadAsync(template ?? throw new InvalidOperationException("The wallet card template is not configured."), CancellationToken.None).GetAwaiter().GetResult());

        public JsonObject Create(int memberId, int requestedByMemberId, string paymentToken)
        {
            // Each request works on a deep copy, so its fields never change the cached template.
            var request = (JsonObject)_template.Value.DeepClone();
            // These three values overwrite whatever the template holds for them.
            request["memberId"] = memberId;
            request["requestedByMemberId"] = requestedByMemberId;
            request["paymentToken"] = paymentToken;
            return request;
        }
    }
}
