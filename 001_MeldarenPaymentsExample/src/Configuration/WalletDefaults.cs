/*
 * Two wallet sample switches, both false unless configuration sets them.
 */
namespace Meldaren.Payments.Example.Configuration;

public sealed class WalletDefaults
{
    public bool RunWalletSample { get; set; }

    public bool SetDefaultRcpCard { get; set; }
}
