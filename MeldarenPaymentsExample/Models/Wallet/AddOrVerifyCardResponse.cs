/*
 * Holds the reply to adding or verifying a wallet card: the card and wallet ids, a transaction id,
 * and any 3-D Secure challenge URL and fields.
 */
namespace Meldaren.Payments.Example.Models.Wallet;

public sealed class AddOrVerifyCardResponse
{
    public int ResponseCode { get; set; }
    public string? TransactionId { get; set; }
    public string? WalletId { get; set; }
    public int CardId { get; set; }
    public string? ThreeDSecureChallengeUrl { get; set; }
    public Dictionary<string, string>? ThreeDSecureChallengeFields { get; set; }
    public string? PaymentProviderReference { get; set; }
}
