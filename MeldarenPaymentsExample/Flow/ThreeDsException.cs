using System.Net;

namespace Meldaren.Payments.Example.Flow;

/// <summary>
/// A failed 3-D Secure round, carrying the upstream status code.
/// </summary>
public class ThreeDsException(HttpStatusCode statusCode, string message) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}

public sealed class ThreeDsNotFoundException(string message) : ThreeDsException(HttpStatusCode.NotFound, message);
