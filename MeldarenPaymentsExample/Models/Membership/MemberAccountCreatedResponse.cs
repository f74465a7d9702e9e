/*
 * Holds the reply to a member signup: the members and memberships created, each member's order key
 * and sales invoice ids, and the timestamp and signature that come with them.
 */
namespace Meldaren.Payments.Example.Models.Membership;

public sealed class MemberAccountCreatedResponse
{
    public List<MemberCreatedResponse>? MembersCreated { get; set; }
    public List<MembershipCreatedResponse>? MembershipsCreated { get; set; }
    public string? TimeStamp { get; set; }
    public string? Signature { get; set; }
}

public sealed class MemberCreatedResponse
{
    public short OrderKey { get; set; }
    public int MemberId { get; set; }
    public List<int>? SalesInvoiceIds { get; set; }
}

public sealed class MembershipCreatedResponse
{
    public int MembershipId { get; set; }
}
