/*
 * Stand-in for the remote membership, pricing, payment and wallet APIs that the app calls. It
 * serves only those routes, keeps its data in memory (StubStore) and refuses any request whose
 * Authorization header is not the configured one.
 */
using Meldaren.Payments.Example.Models.Payment;
using Meldaren.Payments.Example.Stubs;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<StubStore>();
var app = builder.Build();

var authorization = app.Configuration["Authorization"];
app.Use(async (context, next) =>
{
    if (string.IsNullOrEmpty(authorization) || context.Request.Headers.Authorization != authorization)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { message = "Missing or wrong Authorization header." });
        return;
    }

    await next(context);
});

string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}";

// A refused request answers with the store's status and a PaymentResponse-shaped body.
IResult Run(Func<object> work)
{
    try
    {
        return Results.Ok(work());
    }
    catch (StubStore.StubException ex)
    {
        return Results.Json(new PaymentResponse { ResponseStatus = ex.ResponseStatus, Message = ex.Message }, statusCode: (int)ex.Status);
    }
}

app.MapPost("/api/membershipTypes/byTagGroup", (TagGroupRequest body, StubStore store) => Run(() => store.TagGroup(body.TagGroupKey, body.Filters)));
app.MapPost("/api/pricing/memberships", (PricingRequest body, StubStore store, HttpRequest request) => Run(() => store.Quote(body, BaseUrl(request))));
app.MapPost("/api/members/account", (AccountRequest body, StubStore store) => Run(() => store.CreateAccount(body)));
app.MapPost("/api/Routing/PaymentOrchestration", (AccountRequest body, StubStore store) => Run(() => store.CreateAccount(body)));
app.MapPost("/api/payment/payInvoices", (PayInvoicesRequest body, StubStore store, HttpRequest request) => Run(() => store.Pay(body, 0, BaseUrl(request))));
app.MapPost("/api/Payment/pay-invoices", (PayInvoicesRequest body, StubStore store, HttpRequest request) => Run(() => store.Pay(body, 0, BaseUrl(request))));
app.MapPost("/api/payment/payInvoices/threeDs", (PayInvoicesRequest body, StubStore store, HttpRequest request) => Run(() => store.Pay(body, 1, BaseUrl(request))));
app.MapPost("/api/payment/payInvoices/challenge", (PayInvoicesRequest body, StubStore store, HttpRequest request) => Run(() => store.Pay(body, 2, BaseUrl(request))));
app.MapPost("/api/wallet/addOrVerifyCard", (CardRequest body, StubStore store, HttpRequest request) =>
    Run(() => store.AddCard(body.MemberId ?? 0, body, $"{BaseUrl(request)}/api/wallet/addOrVerifyCard")));
app.MapPost("/api/Wallet/{memberId:int}/card", (int memberId, CardRequest body, StubStore store, HttpRequest request) =>
    Run(() => store.AddCard(memberId, body, $"{BaseUrl(request)}/api/Wallet/{memberId}/card")));
app.MapPost("/api/wallet/setDefaultRcpCard", (DefaultCardRequest body, StubStore store) => Run(() => store.SetDefaultRcpCard(body.MemberId, body.CardId)));

app.Run();
