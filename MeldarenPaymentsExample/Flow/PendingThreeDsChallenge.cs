/*
 * Describes one outstanding 3-D Secure challenge: its step, the URL and fields for the browser,
 * and the saved payment or wallet request needed to resend it.
 */
using System.Text.Json.Nodes;
using Meldaren.Payments.Example.Models.Payment;

namespace Meldaren.Payments.Example.Flow;

/// <summary>
/// Represents an outstanding 3DS challenge that needs to be satisfied in the browser.
/// </summary>
public sealed class PendingThreeDsChallenge
{
	public required Guid Id { get; init; }

	public required ThreeDsStep Step { get; init; }

	public required string? ChallengeUrl { get; init; }

	public required Dictionary<string, string> Fields { get; init; }

	public string? Reference { get; init; }

	public string? PaymentProviderReference { get; init; }

    public PayInvoicesRequest? PaymentRequest { get; init; }

	/// <summary>
	/// A non-null value sends completion down the wallet path.
	/// </summary>
	public JsonObject? WalletRequest { get; init; }

	public string? WalletEndpoint { get; init; }

	public bool SetDefaultRcpCard { get; init; }
}
