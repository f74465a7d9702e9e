/*
 * Stand-in for the remote APIs: the in-memory data behind the stub server (tag groups, prices,
 * members, sales invoices, wallet cards and open 3-D Secure rounds) and the rules that act on it.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using Meldaren.Payments.Example.Flow;
using Meldaren.Payments.Example.Models.Membership;
using Meldaren.Payments.Example.Models.Payment;
using Meldaren.Payments.Example.Models.Pricing;
using Meldaren.Payments.Example.Models.Wallet;

namespace Meldaren.Payments.Example.Stubs;

public sealed class StubStore
{
    private readonly object _gate = new();

    private readonly Dictionary<string, string[]> _tagGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        ["MEMBER_TYPE"] = ["ADULT", "YOUTH"],
        ["MEMBERSHIP_DURATION"] = ["MONTHLY", "ANNUAL"],
        ["MEMBERSHIP_TYPE"] = ["GOLD", "SILVER"]
    };

    private readonly Dictionary<(string Type, string Level), decimal> _prices = new()
    {
        [("GOLD", "MONTHLY")] = 49.00m,
        [("GOLD", "ANNUAL")] = 490.00m,
        [("SILVER", "MONTHLY")] = 29.00m,
        [("SILVER", "ANNUAL")] = 290.00m
    };

    private readonly Dictionary<int, HashSet<int>> _walletCards = new() { [1000] = [] };
    private readonly Dictionary<int, Invoice> _invoices = new() { [5000] = new Invoice(1000, 29.00m) };
    private readonly Dictionary<string, ThreeDsRound> _rounds = [];
    private int _nextMemberId = 1001;
    private int _nextInvoiceId = 5001;
    private int _nextMembershipId = 7000;
    private int _nextCardId = 9000;

    private sealed class Invoice(int memberId, decimal amount)
    {
        public int MemberId { get; } = memberId;
        public decimal Amount { get; } = amount;
        public bool Paid { get; set; }
    }

    /// <summary>
    /// An issued 3-D Secure round: the host round comes first, then the challenge round.
    /// </summary>
    private sealed record ThreeDsRound(bool Host, string ExpectedResponse);

    public sealed class StubException(HttpStatusCode status, PaymentResponseStatus responseStatus, string message) : Exception(message)
    {
        public HttpStatusCode Status { get; } = status;
        public PaymentResponseStatus ResponseStatus { get; } = responseStatus;
    }

    private static StubException Fail(HttpStatusCode status, string message, PaymentResponseStatus responseStatus = PaymentResponseStatus.InvalidRequest) =>
        new(status, responseStatus, message);

    /// <summary>
    /// Filters are a comma-separated list of tag keys to keep.
    /// </summary>
    public TagGroupValues TagGroup(string? key, string? filters)
    {
        if (key is null || !_tagGroups.TryGetValue(key, out var keys))
        {
            throw Fail(HttpStatusCode.NotFound, $"Tag group '{key}' does not exist.");
        }

        var wanted = filters?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var group = new TagGroupValues { TagGroupKey = key };
        group.Values.AddRange(keys.Select((tag, index) => new TagValue { Id = index + 1, Key = tag, Description = tag.ToLowerInvariant() })
            .Where(tag => wanted is not { Length: > 0 } || wanted.Contains(tag.Key, StringComparer.OrdinalIgnoreCase)));
        return group;
    }

    private decimal Price(string? type, string? level, string? startDate)
    {
        if (!_prices.TryGetValue((type?.ToUpperInvariant() ?? "", level?.ToUpperInvariant() ?? ""), out var price))
        {
            throw Fail(HttpStatusCode.BadRequest, $"No price for membership '{type}' at level '{level}'.");
        }

        if (startDate is not null && (!DateOnly.TryParse(startDate, CultureInfo.InvariantCulture, out var start) || start < DateOnly.FromDateTime(DateTime.UtcNow)))
        {
            throw Fail(HttpStatusCode.BadRequest, $"Start date '{startDate}' is not today or later.");
        }

        return price;
    }

    private static string Amount(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    public MembershipsPricingResponse Quote(PricingRequest request, string baseUrl)
    {
        var memberships = (request.Memberships ?? []).Select(m =>
        {
            var total = new PriceDetailResponse { Amount = Amount(Price(m.Id, m.PriceLevelId, request.StartDate)), Currency = "EUR" };
            return new MembershipPricingResponse
            {
                OrderKey = m.OrderKey,
                Id = m.Id,
                Pricing = new MembershipPriceBreakdown { Now = new NowPriceBreakdown { TotalPrice = total }, Recurring = new RecurringPriceBreakdown { TotalPrice = total } }
            };
        }).ToList();
        if (memberships.Count == 0)
        {
            throw Fail(HttpStatusCode.BadRequest, "No memberships to price.");
        }

        var sum = new PriceDetailResponse
        {
            Amount = Amount(memberships.Sum(m => decimal.Parse(m.Pricing!.Now!.TotalPrice!.Amount!, CultureInfo.InvariantCulture))),
            Currency = "EUR"
        };
        return new MembershipsPricingResponse
        {
            TimeStamp = DateTimeOffset.UtcNow.ToString("O"),
            SiteId = request.SiteId,
            PromotionCode = request.PromotionCode,
            Overview = new PriceOverviewResponse { Now = sum, Recurring = sum },
            Memberships = memberships,
            BestOption = new BestOptionResponse
            {
                Id = memberships[0].Id,
                ActionUrls = new ActionUrlsResponse
                {
                    Pay = $"{baseUrl}/api/payment/payInvoices",
                    PayThreeDs = $"{baseUrl}/api/payment/payInvoices/threeDs",
                    Challenge = $"{baseUrl}/api/payment/payInvoices/challenge"
                }
            }
        };
    }

    /// <summary>
    /// Each member gets an id, each membership an id, and one sales invoice for the member's total.
    /// </summary>
    public MemberAccountCreatedResponse CreateAccount(AccountRequest request)
    {
        if (request.Members is not { Count: > 0 })
        {
            throw Fail(HttpStatusCode.BadRequest, "No members to create.");
        }

        lock (_gate)
        {
            var totals = request.Members.Select(member => (member.Memberships ?? []).Sum(m => Price(m.Id, m.PriceLevelId, m.StartDate))).ToList();
            var response = new MemberAccountCreatedResponse { MembersCreated = [], MembershipsCreated = [], TimeStamp = DateTimeOffset.UtcNow.ToString("O") };
            for (var i = 0; i < request.Members.Count; i++)
            {
                var memberId = _nextMemberId++;
                _walletCards[memberId] = [];
                var invoiceIds = new List<int>();
                if (totals[i] > 0)
                {
                    invoiceIds.Add(_nextInvoiceId);
                    _invoices[_nextInvoiceId++] = new Invoice(memberId, totals[i]);
                }

                response.MembersCreated.Add(new MemberCreatedResponse { OrderKey = request.Members[i].OrderKey, MemberId = memberId, SalesInvoiceIds = invoiceIds });
                response.MembershipsCreated.AddRange((request.Members[i].Memberships ?? []).Select(_ => new MembershipCreatedResponse { MembershipId = _nextMembershipId++ }));
            }

            return response;
        }
    }

    /// <summary>
    /// Stage 0 is the first send; stage 1 answers the host round and stage 2 the challenge round.
    /// A token starting with "3ds" has to pass both rounds before the invoices are paid.
    /// </summary>
    public PaymentResponse Pay(PayInvoicesRequest request, int stage, string baseUrl)
    {
        lock (_gate)
        {
            if (!_walletCards.TryGetValue(request.MemberId, out var cards))
            {
                throw Fail(HttpStatusCode.NotFound, $"Member {request.MemberId} does not exist.");
            }

            var invoiceIds = request.SalesInvoiceIds ?? [];
            if (invoiceIds.Length == 0)
            {
                throw Fail(HttpStatusCode.BadRequest, "No sales invoices to pay.");
            }

            foreach (var id in invoiceIds)
            {
                if (!_invoices.TryGetValue(id, out var invoice) || invoice.MemberId != request.MemberId)
                {
                    throw Fail(HttpStatusCode.NotFound, $"Sales invoice {id} does not exist for member {request.MemberId}.");
                }

                if (invoice.Paid)
                {
                    throw Fail(HttpStatusCode.Conflict, $"Sales invoice {id} is already paid.");
                }
            }

            var methods = request.PaymentMethods ?? [];
            var due = invoiceIds.Sum(id => _invoices[id].Amount);
            if (methods.Count == 0 || methods.Sum(m => m.Amount) != due)
            {
                throw Fail(HttpStatusCode.BadRequest, $"The payment methods do not add up to the {Amount(due)} due.");
            }

            foreach (var method in methods)
            {
                if (method.CardId is { } cardId ? !cards.Contains(cardId) : string.IsNullOrWhiteSpace(method.PaymentToken))
                {
                    throw Fail(HttpStatusCode.BadRequest, "The payment token or card is not valid for this member.", PaymentResponseStatus.InvalidPaymentToken);
                }
            }

            var secured = methods.FirstOrDefault(m => m.CardId is null && m.PaymentToken!.StartsWith("3ds", StringComparison.OrdinalIgnoreCase));
            if (secured is not null)
            {
                var next = Advance(stage, secured.ThreeDSecureChallengeReference, secured.ThreeDSecureChallengeResponse);
                if (next is not null)
                {
                    var url = $"{baseUrl}/api/payment/payInvoices/{(next.Value.Round.Host ? "threeDs" : "challenge")}";
                    return new PaymentResponse
                    {
                        ResponseStatus = PaymentResponseStatus.ThreeDSecureChallengeRequired,
                        Message = "3-D Secure authentication is required.",
                        PaymentProviderReference = next.Value.Reference,
                        ThreeDSecureChallengeUrl = url,
                        ThreeDSecureChallengeFields = Fields(next.Value.Reference, next.Value.Round)
                    };
                }
            }

            foreach (var id in invoiceIds)
            {
                _invoices[id].Paid = true;
            }

            foreach (var method in methods.Where(m => m.SaveCardToWallet && m.CardId is null))
            {
                cards.Add(_nextCardId++);
            }

            return new PaymentResponse
            {
                ResponseStatus = PaymentResponseStatus.PaymentSuccessful,
                TransactionId = $"txn-{Guid.NewGuid():N}",
                Message = $"Paid {Amount(due)} for invoices {string.Join(", ", invoiceIds)}.",
                PaymentProviderReference = secured?.ThreeDSecureChallengeReference,
                ResponseCode = 0
            };
        }
    }

    /// <summary>
    /// Adds the token's card to the member's wallet; a "3ds" token passes the same two rounds,
    /// resent to the same URL with the reference and response.
    /// </summary>
    public AddOrVerifyCardResponse AddCard(int memberId, CardRequest request, string challengeUrl)
    {
        lock (_gate)
        {
            if (!_walletCards.TryGetValue(memberId, out var cards))
            {
                throw Fail(HttpStatusCode.NotFound, $"Member {memberId} does not exist.");
            }

            if (string.IsNullOrWhiteSpace(request.PaymentToken))
            {
                throw Fail(HttpStatusCode.BadRequest, "A payment token is required.", PaymentResponseStatus.InvalidPaymentToken);
            }

            if (request.PaymentToken.StartsWith("3ds", StringComparison.OrdinalIgnoreCase))
            {
                var stage = request.ThreeDSecureChallengeReference is not { } reference ? 0
                    : _rounds.TryGetValue(reference, out var open) && !open.Host ? 2 : 1;
                var next = Advance(stage, request.ThreeDSecureChallengeReference, request.ThreeDSecureChallengeResponse);
                if (next is not null)
                {
                    return new AddOrVerifyCardResponse
                    {
                        ResponseCode = 1,
                        WalletId = $"wallet-{memberId}",
                        ThreeDSecureChallengeUrl = challengeUrl,
                        ThreeDSecureChallengeFields = Fields(next.Value.Reference, next.Value.Round),
                        PaymentProviderReference = next.Value.Reference
                    };
                }
            }

            var cardId = _nextCardId++;
            cards.Add(cardId);
            return new AddOrVerifyCardResponse
            {
                ResponseCode = 0,
                TransactionId = $"txn-{Guid.NewGuid():N}",
                WalletId = $"wallet-{memberId}",
                CardId = cardId,
                PaymentProviderReference = request.ThreeDSecureChallengeReference
            };
        }
    }

    public DefaultRcpCardResponse SetDefaultRcpCard(int memberId, int cardId)
    {
        lock (_gate)
        {
            if (!_walletCards.TryGetValue(memberId, out var cards) || !cards.Contains(cardId))
            {
                throw Fail(HttpStatusCode.NotFound, $"Card {cardId} is not in member {memberId}'s wallet.");
            }

            return new DefaultRcpCardResponse { RcpCardId = cardId.ToString(CultureInfo.InvariantCulture), Verified = true };
        }
    }

    /// <summary>
    /// Stage 0 opens a host round; stage 1 checks the host round and opens the challenge round;
    /// stage 2 checks the challenge round and closes it (null: authenticated).
    /// </summary>
    private (string Reference, ThreeDsRound Round)? Advance(int stage, string? reference, string? response)
    {
        if (stage == 0)
        {
            reference = $"ref-{Guid.NewGuid():N}";
        }
        else if (reference is null || !_rounds.TryGetValue(reference, out var open) || open.Host != (stage == 1))
        {
            throw Fail(HttpStatusCode.NotFound, $"No open 3-D Secure round '{reference}' at this step.");
        }
        else if (!string.Equals(open.ExpectedResponse, response, StringComparison.Ordinal))
        {
            _rounds.Remove(reference);
            throw Fail(HttpStatusCode.PaymentRequired, "The 3-D Secure response does not match.", PaymentResponseStatus.PaymentFailed);
        }

        if (stage == 2)
        {
            _rounds.Remove(reference);
            return null;
        }

        var round = new ThreeDsRound(stage == 0, Convert.ToHexString(RandomNumberGenerator.GetBytes(12)));
        _rounds[reference] = round;
        return (reference, round);
    }

    /// <summary>
    /// The browser posts these fields back; cres carries the response the issuer expects.
    /// </summary>
    private static Dictionary<string, string> Fields(string reference, ThreeDsRound round) => new()
    {
        ["cres"] = round.ExpectedResponse,
        ["threeDSServerTransID"] = reference,
        ["messageType"] = round.Host ? "method" : "challenge"
    };
}

public sealed record PricingMembership(short OrderKey, string? Id, string? PriceLevelId);

public sealed record PricingRequest(string? SiteId, string? StartDate, string? PromotionCode, List<PricingMembership>? Memberships);

public sealed record AccountMembership(string? Id, string? PriceLevelId, string? StartDate);

public sealed record AccountMember(short OrderKey, string? FirstName, string? LastName, string? Email, List<AccountMembership>? Memberships);

public sealed record AccountRequest(string? SiteId, List<AccountMember>? Members);

public sealed record CardRequest(int? MemberId, string? PaymentToken, string? ThreeDSecureChallengeReference, string? ThreeDSecureChallengeResponse);

public sealed record DefaultCardRequest(int MemberId, int CardId);

public sealed record TagGroupRequest(string? TagGroupKey, string? Filters);
