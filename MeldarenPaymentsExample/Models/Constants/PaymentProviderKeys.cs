/*
 * Defines one string constant, NuveiV2, whose value matches its name.
 */
namespace Meldaren.Payments.Example.Models.Constants;

public static class PaymentProviderKeys
{
    public const string NuveiV2 = "NuveiV2";
}
