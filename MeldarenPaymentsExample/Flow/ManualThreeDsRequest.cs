/*
 * Request body carrying the browser's 3-D Secure response text.
 */
namespace Meldaren.Payments.Example.Flow;

public sealed class ManualThreeDsRequest
{
	public string? Response { get; set; }
}
