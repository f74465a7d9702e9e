/*
 * Holds the outcome of one ApiInvoker call: Skipped marks an endpoint with no base URL, Success
 * mirrors a 2xx status, and Error is filled only on failure.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace Meldaren.Payments.Example.Infrastructure;

public sealed record ApiResult
{
    public bool Success { get; init; }
    public bool Skipped { get; init; }
    public HttpStatusCode? StatusCode { get; init; }
    public string? RawBody { get; init; }
    public JsonNode? Body { get; init; }
    public string? Error { get; init; }
    public string? Message { get; init; }
}
