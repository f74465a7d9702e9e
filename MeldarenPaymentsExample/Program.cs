/*
 * Hosts the example web app. It registers options, the template loader, the API invoker with its
 * named HttpClient, and singleton flow objects, then serves static files and controllers. It also
 * maps minimal endpoints that forward signup, add-card and pay-invoices calls. Each call has a
 * template variant, which posts a JSON file from the templates folder, and a custom variant, which
 * posts the request body; both return the ApiResult as JSON.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Meldaren.Payments.Example.Configuration;
using Meldaren.Payments.Example.Flow;
using Meldaren.Payments.Example.Infrastructure;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);

// Binds the configuration section that ApiInvoker reads for endpoint base URLs, authentication and
// default headers.
builder.Services.Configure<PaymentGuideOptions>(builder.Configuration.GetSection(PaymentGuideOptions.SectionName));
builder.Services.AddSingleton<JsonTemplateLoader>();
builder.Services.AddSingleton<ApiInvoker>();
// This client name must match the one ApiInvoker passes to CreateClient.
builder.Services.AddHttpClient(nameof(ApiInvoker));
// A single FlowState serves the whole process, so every browser session shares the same flow.
builder.Services.AddSingleton<FlowState>();
builder.Services.AddSingleton<FlowService>();
builder.Services.AddControllers();

var app = builder.Build();

// This must come before UseStaticFiles, so that a request for a folder is rewritten to its default
// page before files are served.
app.UseDefaultFiles();
app.UseStaticFiles(new StaticFileOptions
{
    ContentTypeProvider = new FileExtensionContentTypeProvider()
});

app.MapPost("/api/orchestration/signup", async (ApiInvoker invoker, CancellationToken cancellationToken) =>
{
    // The file is read on every request. With no web root, the path is relative to the working
    // directory, unlike JsonTemplateLoader, which falls back to the content root.
    var templatePath = Path.Combine(app.Environment.WebRootPath ?? "wwwroot", "templates", "signup-payload.example.json");
    var templateContent = await File.ReadAllTextAsync(templatePath, cancellationToken);
    var body = System.Text.Json.Nodes.JsonNode.Parse(templateContent) as System.Text.Json.Nodes.JsonObject
        ?? throw new InvalidOperationException("Signup template is not a valid JSON object.");

    var result = await invoker.PostAsync(ApiEndpoint.PaymentAggregator, "api/Routing/PaymentOrchestration", body, cancellationToken);
    // Upstream failures and skipped endpoints still return HTTP 200. Callers must check Success,
    // StatusCode and Error in the body, which uses camelCase names.
    return Results.Json(result, new JsonSerializerOptions(JsonSerializerDefaults.Web));
});

// The request body is bound as any JSON node and forwarded unchanged, with no checks.
app.MapPost("/api/orchestration/signup-custom", async (ApiInvoker invoker, JsonNode signupPayload, CancellationToken cancellationToken) =>
{
    var result = await invoker.PostAsync(ApiEndpoint.PaymentAggregator, "api/Routing/PaymentOrchestration", signupPayload, cancellationToken);
    return Results.Json(result, new JsonSerializerOptions(JsonSerializerDefaults.Web));
});

// memberId must parse as an int, or the request is rejected before the handler runs. The card goes
// to that member's wallet route on MeldarenPay.
app.MapPost("/api/wallet/add-card/{memberId}", async (int memberId, ApiInvoker invoker, CancellationToken cancellationToken) =>
{
    var templatePath = Path.Combine(app.Environment.WebRootPath ?? "wwwroot", "templates", "add-card-payload.example.json");
    var templateContent = await File.ReadAllTextAsync(templatePath, cancellationToken);
    var body = System.Text.Json.Nodes.JsonNode.Parse(templateContent) as System.Text.Json.Nodes.JsonObject
        ?? throw new InvalidOperationException("Add-card template is not a valid JSON object.");

    var relativePath = $"api/Wallet/{memberId}/card";
    var result = await invoker.PostAsync(ApiEndpoint.MeldarenPay, relativePath, body, cancellationToken);
    return Results.Json(result, new JsonSerializerOptions(JsonSerializerDefaults.Web));
});

app.MapPost("/api/wallet/add-card-custom/{memberId}", async (int memberId, ApiInvoker invoker, JsonNode addCardPayload, CancellationToken cancellationToken) =>
{
    var relativePath = $"api/Wallet/{memberId}/card";
    var result = await invoker.PostAsync(ApiEndpoint.MeldarenPay, relativePath, addCardPayload, cancellationToken);
    return Results.Json(result, new JsonSerializerOptions(JsonSerializerDefaults.Web));
});

// Follows the signup pattern, posting to the aggregator's pay-invoices route.
app.MapPost("/api/payment/pay-invoices", async (ApiInvoker invoker, CancellationToken cancellationToken) =>
{
    var templatePath = Path.Combine(app.Environment.WebRootPath ?? "wwwroot", "templates", "payment-payload.example.json");
    var templateContent = await File.ReadAllTextAsync(templatePath, cancellationToken);
    var body = System.Text.Json.Nodes.JsonNode.Parse(templateContent) as System.Text.Json.Nodes.JsonObject
        ?? throw new InvalidOperationException("Payment template is not a valid JSON object.");

    var result = await invoker.PostAsync(ApiEndpoint.PaymentAggregator, "api/Payment/pay-invoices", body, cancellationToken);
    return Results.Json(result, new JsonSerializerOptions(JsonSerializerDefaults.Web));
});

app.MapPost("/api/payment/pay-invoices-custom", async (ApiInvoker invoker, JsonNode paymentPayload, CancellationToken cancellationToken) =>
{
    var result = await invoker.PostAsync(ApiEndpoint.PaymentAggregator, "api/Payment/pay-invoices", paymentPayload, cancellationToken);
    return Results.Json(result, new JsonSerializerOptions(JsonSerializerDefaults.Web));
});

// Controller endpoints are mapped alongside these minimal endpoints.
app.MapControllers();

app.Run();
