/*
 * Sends JSON requests to the configured payment services and folds responses and transport
 * failures into an ApiResult, so HTTP errors are not thrown. GetAsync and PostAsync build a
 * request and pass it to the first SendAsync, which serialises any body. The second SendAsync
 * resolves the base URL from options, adds the auth and default headers, sends through the named
 * HttpClient, and parses the reply.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Meldaren.Payments.Example.Configuration;
using Microsoft.Extensions.Options;

namespace Meldaren.Payments.Example.Infrastructure;

public sealed partial class ApiInvoker
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly PaymentGuideOptions _options;
    private readonly ILogger<ApiInvoker> _logger;

    public ApiInvoker(IHttpClientFactory httpClientFactory, IOptions<PaymentGuideOptions> options, ILogger<ApiInvoker> logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options.Value;
        _logger = logger;
    }

    public Task<ApiResult> GetAsync(ApiEndpoint endpoint, string relativePath, CancellationToken cancellationToken) =>
        SendAsync(endpoint, HttpMethod.Get, relativePath, null, cancellationToken);

    public Task<ApiResult> PostAsync(ApiEndpoint endpoint, string relativePath, JsonNode body, CancellationToken cancellationToken) =>
        SendAsync(endpoint, HttpMethod.Post, relativePath, body, cancellationToken);

    public async Task<ApiResult> SendAsync(ApiEndpoint endpoint, HttpMethod method, string relativePath, JsonNode? body, CancellationToken cancellationToken)
    {
        // The request is disposed as soon as the overload below returns, so it cannot be sent
        // again.
        using var request = new HttpRequestMessage(method, relativePath);

        if (body is not null)
        {
            var jsonContent = body.ToJsonString();
            request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
        }

        return await SendAsync(endpoint, request, cancellationToken);
    }

    /// <summary>
    /// A relative request URI is resolved against the endpoint's configured base URL; an absolute
    /// one is sent as it is. An endpoint with no base URL is skipped rather than called.
    /// </summary>
    public async Task<ApiResult> SendAsync(ApiEndpoint endpoint, HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.RequestUri is { IsAbsoluteUri: false } relativeUri)
        {
            // Reflection uses the enum member's name to pick a string property of EndpointOptions,
            // so ApiEndpoint.MeldarenPay reads Endpoints.MeldarenPay. A member with no matching
            // property yields null and is skipped, just like an empty URL.
            var baseUrl = typeof(EndpointOptions).GetProperty(endpoint.ToString())?.GetValue(_options.Endpoints) as string;
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return new ApiResult { Skipped = true, Message = $"Endpoint '{endpoint}' is not configured." };
            }

            // The base gets exactly one trailing slash and the path loses its leading one.
            // Otherwise Uri would drop the base's last segment, or resolve the path from the host
            // root.
            request.RequestUri = new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), relativeUri.OriginalString.TrimStart('/'));
        }

        if (!string.IsNullOrWhiteSpace(_options.Authentication.Token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue(_options.Authentication.Scheme, _options.Authentication.Token);
        }

        // Configured default headers are added to every request without header validation.
        foreach (var header in _options.DefaultHeaders)
        {
            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        try
        {
            var client = _httpClientFactory.CreateClient(nameof(ApiInvoker));
            using var response = await client.SendAsync(request, cancellationToken);
            var rawBody = await response.Content.ReadAsStringAsync(cancellationToken);
            JsonNode? body = null;
            try
            {
                // A body that is not JSON leaves Body null, but its text is kept in RawBody.
                body = string.IsNullOrWhiteSpace(rawBody) ? null : JsonNode.Parse(rawBody);
            }
            catch (JsonException)
            {
            }

            // A top-level JSON value named message takes priority over the HTTP reason phrase. For
            // example, a 400 reply with {"message":"Card declined"} reports "Card declined" as
            // both Message and Error.
            var message = body is JsonObject obj && obj["message"] is JsonValue value ? value.ToString() : response.ReasonPhrase;
            return new ApiResult
            {
                Success = response.IsSuccessStatusCode,
                StatusCode = response.StatusCode,
                RawBody = rawBody,
                Body = body,
                Error = response.IsSuccessStatusCode ? null : message,
                Message = message
            };
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Request to {Endpoint} {Uri} failed", endpoint, request.RequestUri);
            return new ApiResult { Success = false, Error = ex.Message, Message = $"Request to {request.RequestUri} failed." };
        }
    }
}
