/*
 * Holds the data gathered while walking the flow, together with the tag and membership option
 * records it stores. The derived members read from the created member account.
 */
using Meldaren.Payments.Example.Models.Membership;
using Meldaren.Payments.Example.Models.Payment;
using Meldaren.Payments.Example.Models.Pricing;
using Meldaren.Payments.Example.Models.Wallet;
using System.Text.Json.Serialization;

namespace Meldaren.Payments.Example.Flow;

/// <summary>
/// Tracks the mutable state collected while walking through the payment sample flow.
/// </summary>
public sealed class FlowState
{
    public string? PricingQuoteRaw { get; set; }

    public MembershipsPricingResponse? PricingQuote { get; set; }

    public MemberAccountCreatedResponse? MemberAccount { get; set; }

    public PaymentResponse? LastPaymentResponse { get; set; }

    public string? LastPaymentProviderReference { get; set; }

    public AddOrVerifyCardResponse? LastWalletResponse { get; set; }

    public TagGroupValues? MemberTypeTags { get; set; } = null!;

    public TagGroupValues? MembershipDurationTags { get; set; } = null!;

    public TagGroupValues? MembershipTypeTags { get; set; } = null!;

    public List<MembershipTypeOption> MembershipOptions { get; } = [];

    /// <summary>
    /// The lifted comparison is false when the account or its member list is null, so the id is
    /// null unless a member exists; only the first member counts.
    /// </summary>
    public int? PrimaryMemberId => MemberAccount?.MembersCreated?.Count > 0 ? MemberAccount.MembersCreated[ 0 ].MemberId : null;

    /// <summary>
    /// Yields the first member's sales invoice ids, otherwise an empty list.
    /// </summary>
    public IReadOnlyList<int> SalesInvoiceIds => MemberAccount?.MembersCreated?.FirstOrDefault()?.SalesInvoiceIds is { } ids
        ? ids
        : Array.Empty<int>();

    public MembershipTypeOption? SelectedMembership { get; private set; }

    public void SetSelectedMembership(MembershipTypeOption option)
    {
        // Null is rejected, so once a selection is set it can only be replaced by another option.
        SelectedMembership = option ?? throw new ArgumentNullException(nameof(option));
    }
}

public sealed class TagGroupValues
{
    public string TagGroupKey { get; set; } = null!;

	[JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
	public List<TagValue> Values { get; } = [];

    /// <summary>
    /// Takes the first value's key, or an empty string when there are no values or that first key
    /// is null; later keys are not consulted.
    /// </summary>
    public string FirstTagKey => Values.Select(v => v.Key).FirstOrDefault() ?? string.Empty;
}

public sealed class TagValue
{
    public int? Id { get; set; }

    public string? Key { get; set; }

    public string? Description { get; set; }
}

public sealed class MembershipTypeOption
{
	public string? Id { get; set; }

    public int OrderKey { get; set; }

	public string? PriceLevelId { get; set; }
}
