/*
 * Hosts the application and, if asked, the stub API in memory for a single test, and wraps the
 * app's HttpClient with small JSON helpers. The stub alias selects the stub project's Program, so
 * both entry points can be referenced side by side. Constructor settings override the app's
 * configuration. When the stub exists, the app's named ApiInvoker client sends its requests to the
 * stub's in-memory handler instead of the network. CompleteChallengeInBrowserAsync drives a 3DS
 * challenge page the way a browser form post would.
 */
extern alias stub;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Meldaren.Payments.Example.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Meldaren.Payments.Example.Tests;

/// <summary>
/// The real app, as Program.cs joins it, with its API client handed to an in-memory stub server
/// (or to nothing, when the stub is left out). Each test starts its own pair.
/// </summary>
public sealed class AppHost : IDisposable
{
    private readonly WebApplicationFactory<stub::Program>? _stub;
    private readonly WebApplicationFactory<Program> _app;

    public AppHost(bool withStub = true, params (string Key, string? Value)[] settings)
    {
        // Left null when withStub is false; then no handler is swapped and the app's client uses
        // its configured endpoints, which the offline test relies on.
        _stub = withStub ? new WebApplicationFactory<stub::Program>() : null;
        _app = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            foreach (var (key, value) in settings)
            {
                // Keys use configuration's colon path, such as
                // "PaymentGuide:Authentication:Token", and are applied to the app only, never to
                // the stub.
                builder.UseSetting(key, value);
            }

            builder.ConfigureTestServices(services =>
            {
                if (_stub is not null)
                {
                    // Registering the same client name again in test services adds this primary
                    // handler to the app's ApiInvoker client, so its calls reach the stub's
                    // TestServer.
                    services.AddHttpClient(nameof(ApiInvoker)).ConfigurePrimaryHttpMessageHandler(() => _stub.Server.CreateHandler());
                }
            });
        });
        // Creating the client builds and starts the app host, so the settings and service
        // overrides above take effect here.
        Client = _app.CreateClient();
    }

    public HttpClient Client { get; }

    public async Task<(int Status, JsonNode? Body)> PostAsync(string path, object? body = null)
    {
        var response = body is null ? await Client.PostAsync(path, null) : await Client.PostAsJsonAsync(path, body);
        var text = await response.Content.ReadAsStringAsync();
        // Only text starting with { or [ is parsed, so an empty body or an HTML page gives a null
        // Body rather than a parse error.
        return ((int)response.StatusCode, text.Length > 0 && text[0] is '{' or '[' ? JsonNode.Parse(text) : null);
    }

    /// <summary>
    /// GetStringAsync throws on a non-success status, so this helper suits only calls expected to
    /// succeed.
    /// </summary>
    public async Task<JsonNode> GetAsync(string path) => JsonNode.Parse(await Client.GetStringAsync(path))!;

    /// <summary>
    /// Completes the pending challenge as a browser does: opens its page and posts the form.
    /// </summary>
    public async Task<string> CompleteChallengeInBrowserAsync()
    {
        var url = (string)(await GetAsync("api/flow"))["pendingChallenge"]!["challengeUrl"]!;
        var page = await Client.GetStringAsync(url);
        // The action is HTML-encoded in the page, so &amp; is turned back into & before it is
        // appended to /3ds/.
        var action = Regex.Match(page, "action=\"([^\"]+)\"").Groups[1].Value.Replace("&amp;", "&");
        // This pattern only matches fields whose name attribute comes before value; the matched
        // pairs become the urlencoded form body.
        var fields = Regex.Matches(page, "name=\"([^\"]+)\" value=\"([^\"]*)\"").Select(m => KeyValuePair.Create(m.Groups[1].Value, m.Groups[2].Value));
        var response = await Client.PostAsync("/3ds/" + action, new FormUrlEncodedContent(fields));
        return await response.Content.ReadAsStringAsync();
    }

    public void Dispose()
    {
        // The app is disposed before the stub it calls.
        _app.Dispose();
        _stub?.Dispose();
    }
}
