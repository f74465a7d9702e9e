using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Meldaren.Payments.Example.Infrastructure;

public sealed partial class ApiInvoker
{
    public Task<ApiResult> GetAsync(ApiEndpoint endpoint, string relativePath, CancellationToken cancellationToken) =>
        SendAsync(endpoint, HttpMethod.Get, relativePath, null, cancellationToken);

    public Task<ApiResult> PostAsync(ApiEndpoint endpoint, string relativePath, JsonNode body, CancellationToken cancellationToken) =>
        SendAsync(endpoint, HttpMethod.Post, relativePath, body, cancellationToken);

    public async Task<ApiResult> SendAsync(ApiEndpoint endpoint, HttpMethod method, string relativePath, JsonNode? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, relativePath);

        if (body is not null)
        {
            var jsonContent = body.ToJsonString();
            request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
        }

        return await SendAsync(endpoint, request, cancellationToken);
    }
}
