using System.Net;

namespace Meldaren.Payments.Example.Services.Http;

/// <summary>
/// A non-success answer from the payment API, with its status and raw content.
/// </summary>
public sealed class PaymentGuideException(HttpStatusCode statusCode, string message, string? responseContent)
    : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;

    public string? ResponseContent { get; } = responseContent;
}
