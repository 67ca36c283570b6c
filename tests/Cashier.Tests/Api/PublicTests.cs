/*
 * Calls the public pay endpoints without a token, as visitors reach them, using pay-link tokens
 * that the admin's link action issues for fresh users. The plugin has no licence here, so pages
 * answer closed or unavailable. The tests check what still works: assets served under a content
 * security policy, link validation, keeping a Quick Connect code, identical answers to link
 * requests, QR drawing, and the webhook's signature and size checks.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Cashier.Billing;
using Xunit;

namespace Cashier.Tests.Api;

/// <summary>The pay site's jobs, anonymous as its visitors are.</summary>
[Collection("Host")]
public sealed class PublicTests(HostFixture host) : ApiTest(host)
{
    [Fact]
    public async Task PageLoadsItsAssetsUnderTheSecurityPolicy()
    {
        // The page must point only at its own asset paths and send a policy that allows scripts
        // from itself. A name outside the served assets, pay.html, answers 404.
        using var page = await Send("Cashier/Page", token: Anon);
        var html = await page.Content.ReadAsStringAsync();
        Assert.Contains("/Cashier/Assets/pay.css", html);
        Assert.Contains("/Cashier/Assets/pay.js", html);
        Assert.Contains("script-src 'self'", page.Headers.GetValues("Content-Security-Policy").Single());
        using var js = await Send("Cashier/Assets/pay.js", token: Anon);
        Assert.Equal(HttpStatusCode.OK, js.StatusCode);
        using var other = await Send("Cashier/Assets/pay.html", token: Anon);
        Assert.Equal(HttpStatusCode.NotFound, other.StatusCode);
    }

    [Fact]
    public async Task InfoShowsTheLinkedAccountAndNoPlansWhileUnavailable()
    {
        // The first plan gets a price id, yet the plan list still comes back empty, so the closure
        // alone is what empties it.
        var plan = Plugin.Instance!.Configuration.Plans[0];
        plan.StripePriceId = "price_shown";
        var closed = await Call("Cashier/Info", token: Anon);
        Assert.Equal("unavailable", (string?)closed["Closed"]);
        Assert.Empty(closed["Plans"]!.AsArray());
        Assert.Null(closed["Account"]);

        var u = await NewUser();
        var info = await Call("Cashier/Info?t=" + Uri.EscapeDataString(await Link(u.Id)), token: Anon);
        Assert.Equal(u.Name, (string?)info["Account"]!["Username"]);
        Assert.False((bool)info["LinkInvalid"]!);
        // A token made of the user's id followed by made-up trailing parts is flagged invalid and
        // shows no account.
        var broken = await Call("Cashier/Info?t=" + u.Id + ".9999999999.x", token: Anon);
        Assert.True((bool)broken["LinkInvalid"]!);
        Assert.Null(broken["Account"]);
    }

    [Fact]
    public async Task CheckoutWantsALinkAndKeepsTheQuickConnectCode()
    {
        // Without a T token, checkout answers the link error first. With one it gets as far as the
        // unavailable error, but it has already stored the code on the subscriber with its space
        // removed, so 123 456 becomes 123456.
        Assert.Equal("link", (string?)(await Call("Cashier/Checkout", new { PlanId = "month-1" }, Anon))["Error"]);
        var u = await NewUser();
        var answer = await Call("Cashier/Checkout", new { T = await Link(u.Id), PlanId = "month-1", QuickConnectCode = "123 456" }, Anon);
        Assert.Equal("unavailable", (string?)answer["Error"]);
        var subscribers = (await Call("Cashier/Admin/Subscribers"))["Subscribers"]!.AsArray();
        Assert.Equal("123456", (string?)subscribers.Single(s => (string?)s!["Data"]!["UserId"] == u.Id)!["Data"]!["QuickConnectCode"]);
    }

    [Fact]
    public async Task PortalWantsALinkAndIsUnavailable()
    {
        Assert.Equal("link", (string?)(await Call("Cashier/Portal", new { }, Anon))["Error"]);
        var u = await NewUser();
        Assert.Equal("unavailable", (string?)(await Call("Cashier/Portal", new { T = await Link(u.Id) }, Anon))["Error"]);
    }

    [Fact]
    public async Task RequestLinkAnswersAlikeAndMailsNothingWhileClosed()
    {
        var u = await NewUser();
        // The user is tracked with an email, so a request naming them has an address to mail.
        // Mails counts files matching *-mail-* in the outbox, and gives zero if the outbox does
        // not exist.
        Track(u.Id, u.Name, s => s.Email = u.Name + "@localhost");
        var outbox = Path.Combine(Host.DataDir, "outbox");
        int Mails() => Directory.Exists(outbox) ? Directory.GetFiles(outbox, "*-mail-*").Length : 0;
        var before = Mails();

        using var known = await Send("Cashier/RequestLink", new { Login = u.Name }, Anon);
        using var unknown = await Send("Cashier/RequestLink", new { Login = "no-" + u.Name }, Anon);
        Assert.Equal(HttpStatusCode.OK, known.StatusCode);
        // Known and unknown logins must get exactly the same body, so the answer does not tell
        // which names exist. The outbox count must not change.
        Assert.Equal(await unknown.Content.ReadAsStringAsync(), await known.Content.ReadAsStringAsync());
        Assert.Equal(before, Mails());
    }

    [Fact]
    public async Task QrDrawsAValidLinkOnly()
    {
        var u = await NewUser();
        // A valid link is drawn as an SVG image; the malformed token gets 404 instead.
        using var qr = await Send("Cashier/Qr?t=" + Uri.EscapeDataString(await Link(u.Id)), token: Anon);
        Assert.Equal("image/svg+xml", qr.Content.Headers.ContentType?.MediaType);
        Assert.Contains("<svg", await qr.Content.ReadAsStringAsync());
        using var broken = await Send("Cashier/Qr?t=" + u.Id + ".9999999999.x", token: Anon);
        Assert.Equal(HttpStatusCode.NotFound, broken.StatusCode);
    }

    [Fact]
    public async Task WebhookChecksSignatureAndSizeAndKeepsTheHeartbeat()
    {
        const string secret = "whsec_api_test";
        // The webhook secret is set through the admin endpoint, and ApiTest.Dispose restores it
        // when the test ends.
        await Call("Cashier/Admin/Secrets", new { StripeWebhookSecret = secret });
        var start = DateTimeOffset.UtcNow.AddSeconds(-1);
        var body = """{"id":"evt_api_test","type":"ping"}""";
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The signature is HMAC-SHA256 keyed by the secret over the timestamp, a dot and the raw
        // body. It is sent as lowercase hex after v1= in the Stripe-Signature header.
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(ts + "." + body));

        // Uses a client with no token, so the signature header alone stands behind each call.
        async Task<HttpStatusCode> Hook(string payload, string signature)
        {
            using var client = Host.Client();
            client.DefaultRequestHeaders.TryAddWithoutValidation("Stripe-Signature", signature);
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var answer = await client.PostAsync("Cashier/Stripe/Webhook", content);
            return answer.StatusCode;
        }

        Assert.Equal(HttpStatusCode.OK, await Hook(body, $"t={ts},v1={Convert.ToHexStringLower(mac)}"));
        // A good signature is accepted and stamps LastWebhookAt. The start time is taken one
        // second early so that rounding cannot fail the comparison.
        Assert.True((DateTimeOffset)(await Call("Cashier/Admin/Status"))["LastWebhookAt"]! >= start);
        // Sixty-four zeros have the right length but the wrong value, which gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Hook(body, $"t={ts},v1={new string('0', 64)}"));
        // A 300 KiB body gets 413 even though its signature is empty, so the size is checked
        // before the signature.
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, await Hook(new string(' ', 300 * 1024), string.Empty));
    }
}
