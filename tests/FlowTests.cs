/*
 * Exercises the guided flow endpoints end to end: configuration, start, payment, 3DS challenges
 * and wallet cards. Each test builds its own AppHost, so the state read from api/flow belongs to
 * that test alone. Most tests call api/flow/start first, and the wallet tests also run a payment,
 * because the member account only exists after it. Failures come back either as problem responses
 * with title and detail, or as error bodies that echo the upstream status alongside the current
 * state.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Meldaren.Payments.Example.Tests;

public sealed class FlowTests
{
    [Fact]
    public async Task Config_returns_flow_settings_and_default_provider()
    {
        // No stub is created here, so the config endpoint must answer without reaching the API.
        using var host = new AppHost(withStub: false);
        var config = await host.GetAsync("api/config");
        Assert.Equal("SITE-001", (string?)config["siteId"]);
        Assert.Equal("MONTHLY", (string?)config["membershipDurationFilter"]);
        Assert.True((bool)config["autoSetQuoteStartDate"]!);
        Assert.Equal("NuveiV2", (string?)config["defaultProviderKey"]);
    }

    [Fact]
    public async Task Start_lists_options_and_a_second_start_keeps_them()
    {
        using var host = new AppHost();
        // Before start, the snapshot already exists with an empty option list.
        Assert.Empty((JsonArray)(await host.GetAsync("api/flow"))["state"]!["membershipOptions"]!);

        var (status, first) = await host.PostAsync("api/flow/start");
        Assert.Equal(200, status);
        var options = (JsonArray)first!["state"]!["membershipOptions"]!;
        Assert.Equal(["GOLD", "SILVER"], options.Select(o => (string?)o!["id"]));
        // Every option carries MONTHLY, the same value the config reports as
        // membershipDurationFilter.
        Assert.All(options, o => Assert.Equal("MONTHLY", (string?)o!["priceLevelId"]));

        await host.PostAsync("api/flow/start");
        // A repeated start leaves two options rather than four, so the list is replaced, not
        // appended to.
        Assert.Equal(2, ((JsonArray)(await host.GetAsync("api/flow"))["state"]!["membershipOptions"]!).Count);
    }

    [Fact]
    public async Task Start_fails_with_a_problem_when_the_stub_is_unreachable_or_refuses()
    {
        // With no stub the request really leaves the process, and port 1 on loopback is expected
        // to refuse it.
        using var offline = new AppHost(withStub: false, ("PaymentGuide:Endpoints:MembershipAggregator", "http://127.0.0.1:1"));
        var (status, problem) = await offline.PostAsync("api/flow/start");
        Assert.Equal(500, status);
        Assert.Equal("Flow start failed", (string?)problem!["title"]);

        // The stub is present but gets a wrong token; its rejection reaches the problem detail,
        // which mentions Authorization.
        using var wrongToken = new AppHost(true, ("PaymentGuide:Authentication:Token", "wrong"));
        (status, problem) = await wrongToken.PostAsync("api/flow/start");
        Assert.Equal(500, status);
        Assert.Contains("Authorization", (string?)problem!["detail"]);
    }

    [Fact]
    public async Task Payment_creates_the_member_and_pays_its_invoice()
    {
        using var host = new AppHost();
        await host.PostAsync("api/flow/start");
        // An empty object is a valid body; this one call creates the member, its invoice and the
        // payment.
        var (status, snapshot) = await host.PostAsync("api/flow/payment", new { });
        Assert.Equal(200, status);
        Assert.NotNull((int?)snapshot!["state"]!["memberId"]);
        Assert.Single((JsonArray)snapshot["state"]!["salesInvoiceIds"]!);
        // The amount is compared as the text "49.00", so the snapshot serializes it with two
        // decimals.
        Assert.Equal("49.00", (string?)snapshot["state"]!["pricing"]!["overview"]!["now"]!["amount"]);
        Assert.Equal("PaymentSuccessful", (string?)snapshot["lastPayment"]!["responseStatus"]);
    }

    [Fact]
    public async Task Payment_errors_carry_the_upstream_status_or_reject_a_missing_body()
    {
        using var host = new AppHost();
        await host.PostAsync("api/flow/start");
        // Card id 42 makes the upstream reply 400, which appears both as the HTTP status and in
        // the body's statusCode.
        var (status, error) = await host.PostAsync("api/flow/payment", new { cardId = 42 });
        Assert.Equal(400, status);
        Assert.Equal(400, (int?)error!["statusCode"]);
        Assert.Contains("not valid", (string?)error["message"]);
        // The state inside the error already holds a memberId, so the member created during the
        // failed call is kept.
        Assert.NotNull(error["state"]!["state"]!["memberId"]);

        // An empty JSON body is rejected with 400, unlike the empty object used above.
        var response = await host.Client.PostAsync("api/flow/payment", new StringContent("", null, "application/json"));
        Assert.Equal(400, (int)response.StatusCode);
    }

    [Fact]
    public async Task Payment_3ds_rounds_complete_through_the_challenge_page()
    {
        using var host = new AppHost();
        await host.PostAsync("api/flow/start");
        // The 3ds_visa token starts a challenge, first at the Host step.
        var (_, snapshot) = await host.PostAsync("api/flow/payment", new { paymentToken = "3ds_visa" });
        Assert.Equal("Host", (string?)snapshot!["pendingChallenge"]!["step"]);

        var callback = await host.CompleteChallengeInBrowserAsync();
        // The first round's callback page reports a further challenge and posts its message only
        // to the page's own origin, never to '*'.
        Assert.Contains("pendingChallenge: true", callback);
        Assert.Contains("postMessage(msg, window.location.origin)", callback);
        Assert.DoesNotContain("'*'", callback);
        // After the first round the pending challenge moves to the Payment step, and a second
        // round finishes it.
        Assert.Equal("Payment", (string?)(await host.GetAsync("api/flow"))["pendingChallenge"]!["step"]);
        Assert.Contains("completed: true", await host.CompleteChallengeInBrowserAsync());

        snapshot = await host.GetAsync("api/flow");
        Assert.Null(snapshot["pendingChallenge"]);
        Assert.Equal("PaymentSuccessful", (string?)snapshot["lastPayment"]!["responseStatus"]);
    }

    [Fact]
    public async Task Manual_3ds_response_is_checked_and_needs_a_pending_challenge()
    {
        using var host = new AppHost();
        await host.PostAsync("api/flow/start");
        // With no pending challenge, a manual response is rejected with 400.
        var (status, _) = await host.PostAsync("api/flow/three-ds", new { response = "x" });
        Assert.Equal(400, status);

        await host.PostAsync("api/flow/payment", new { paymentToken = "3ds_visa" });
        (status, var problem) = await host.PostAsync("api/flow/three-ds", new { response = "wrong" });
        // Once a challenge is pending, a wrong response gives 402 with a detail naming the
        // mismatch.
        Assert.Equal(402, status);
        Assert.Contains("does not match", (string?)problem!["detail"]);

        // An unknown challenge id still gets a success page (GetStringAsync would otherwise throw)
        // that says nothing is pending.
        var page = await host.Client.GetStringAsync($"/3ds/challenge?challengeId={Guid.NewGuid()}");
        Assert.Contains("No 3DS challenge is pending", page);
    }

    [Fact]
    public async Task Wallet_adds_a_card_directly_or_after_3ds()
    {
        using var host = new AppHost();
        await host.PostAsync("api/flow/start");
        await host.PostAsync("api/flow/payment", new { });
        var (_, snapshot) = await host.PostAsync("api/flow/wallet", new { paymentToken = "tok_mc" });
        // The tok_mc token adds the card at once, so lastWallet holds a positive cardId.
        Assert.True((int)snapshot!["lastWallet"]!["cardId"]! > 0);

        (_, snapshot) = await host.PostAsync("api/flow/wallet", new { paymentToken = "3ds_mc" });
        Assert.Equal("Wallet", (string?)snapshot!["pendingChallenge"]!["step"]);
        // Wallet challenges also take two browser rounds, after which lastWallet carries a
        // transactionId.
        await host.CompleteChallengeInBrowserAsync();
        await host.CompleteChallengeInBrowserAsync();
        snapshot = await host.GetAsync("api/flow");
        Assert.Null(snapshot["pendingChallenge"]);
        Assert.NotNull(snapshot["lastWallet"]!["transactionId"]);
    }

    [Fact]
    public async Task Wallet_fails_before_a_member_exists_or_without_a_token()
    {
        using var host = new AppHost();
        await host.PostAsync("api/flow/start");
        var (status, problem) = await host.PostAsync("api/flow/wallet", new { paymentToken = "tok_mc" });
        // Before the payment step no member exists, so adding a card fails with 500 and a detail
        // mentioning the member account.
        Assert.Equal(500, status);
        Assert.Contains("member account", (string?)problem!["detail"]);

        await host.PostAsync("api/flow/payment", new { });
        (status, _) = await host.PostAsync("api/flow/wallet", new { });
        // A body without paymentToken also ends in 500, even once the member exists.
        Assert.Equal(500, status);
    }
}
