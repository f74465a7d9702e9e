namespace Meldaren.Payments.Example.Flow;

/// <summary>
/// Tells which step a pending 3-D Secure challenge belongs to.
/// </summary>
public enum ThreeDsStep
{
    Payment = 0,
    Wallet = 1
}
