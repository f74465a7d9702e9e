/*
 * Holds the default RcpCard id and whether that card is verified.
 */
namespace Meldaren.Payments.Example.Models.Wallet;

public sealed class DefaultRcpCardResponse
{
    public string? RcpCardId { get; set; }
    public bool Verified { get; set; }
}
