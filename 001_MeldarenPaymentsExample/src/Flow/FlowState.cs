/*
 * Holds the data gathered while walking the flow, together with the tag and membership option
 * records it stores. The derived members read from the created member account.
 */
using Meldaren.Payments.Example.Models.Membership;
using Meldaren.Payments.Example.Models.Payment;
using Meldaren.Payments.Example.Models.Pricing;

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

    public TagGroupValues? MemberTypeTags { get; set; } = null!;

    public TagGroupValues? MembershipDurationTags { get; set; } = null!;

    public TagGroupValues? MembershipTypeTags { get; set; } = null!;

    public List<MembershipTypeOption> MembershipOptions { get; } = [];

    /// <summary>
    /// The lifted comparison is false when the account or its member list is null, so the id is
    /// null unless a member exists; only the first member counts.
    /// </summary>
    public int? PrimaryMemberId => MemberAccount?.Members?.Count > 0 ? MemberAccount.Members[ 0 ].MemberId : null;

    /// <summary>
    /// Yields a one-element list when the account carries a sales id, otherwise an empty one.
    /// </summary>
    public IReadOnlyList<int> SalesInvoiceIds => MemberAccount?.SalesId.HasValue == true
        ? [MemberAccount.SalesId.Value]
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
