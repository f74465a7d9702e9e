/*
 * Covers the pass-through endpoints, which call the stub either with a fixed request or with one
 * the caller posts, and wrap its reply in success, statusCode and body fields. Upstream errors
 * such as 404 or 409 come back inside that wrapper, and an endpoint whose configured URL is empty
 * answers with skipped.
 */
using Xunit;

namespace Meldaren.Payments.Example.Tests;

public sealed class PassThroughTests
{
    [Fact]
    public async Task Signup_template_and_custom_create_members()
    {
        using var host = new AppHost();
        var (_, result) = await host.PostAsync("api/orchestration/signup");
        Assert.True((bool)result!["success"]!);
        // The template signup returns a membersCreated array whose first entry carries the new
        // memberId.
        Assert.NotNull(result["body"]!["membersCreated"]![0]!["memberId"]);

        (_, result) = await host.PostAsync("api/orchestration/signup-custom",
            new { members = new[] { new { orderKey = 1, memberships = new[] { new { id = "SILVER", priceLevelId = "ANNUAL" } } } } });
        Assert.True((bool)result!["success"]!);
    }

    [Fact]
    public async Task Add_card_for_a_signed_up_member_and_404_for_an_unknown_one()
    {
        using var host = new AppHost();
        var (_, signup) = await host.PostAsync("api/orchestration/signup");
        // The id from a fresh signup is used so the card goes to an account the stub knows.
        var memberId = (int)signup!["body"]!["membersCreated"]![0]!["memberId"]!;

        var (_, result) = await host.PostAsync($"api/wallet/add-card/{memberId}");
        Assert.True((bool)result!["success"]!);
        Assert.True((int)result["body"]!["cardId"]! > 0);

        (_, result) = await host.PostAsync("api/wallet/add-card-custom/77", new { paymentToken = "tok_mc" });
        // Member 77 was never created in this host, so the stub's 404 comes back inside the
        // wrapper with success false.
        Assert.False((bool)result!["success"]!);
        Assert.Equal(404, (int)result["statusCode"]!);
    }

    [Fact]
    public async Task Pay_invoices_template_and_custom()
    {
        using var host = new AppHost();
        var (_, result) = await host.PostAsync("api/payment/pay-invoices");
        Assert.Equal("PaymentSuccessful", (string?)result!["body"]!["responseStatus"]);

        var (_, signup) = await host.PostAsync("api/orchestration/signup");
        var member = signup!["body"]!["membersCreated"]![0]!;
        (_, result) = await host.PostAsync("api/payment/pay-invoices-custom", new
        {
            memberId = (int)member["memberId"]!,
            salesInvoiceIds = member["salesInvoiceIds"],
            paymentMethods = new[] { new { amount = 49.00m, paymentToken = "tok_visa" } }
        });
        Assert.True((bool)result!["success"]!);

        (_, result) = await host.PostAsync("api/payment/pay-invoices");
        // A second template payment, after the earlier one succeeded, reports 409 in the wrapper's
        // statusCode.
        Assert.Equal(409, (int)result!["statusCode"]!);
    }

    [Fact]
    public async Task Unconfigured_endpoint_is_skipped()
    {
        // An empty endpoint value turns the call into a skip rather than a request.
        using var host = new AppHost(true, ("PaymentGuide:Endpoints:PaymentAggregator", ""));
        var (_, result) = await host.PostAsync("api/payment/pay-invoices");
        Assert.True((bool)result!["skipped"]!);
    }
}
