/*
 * Exercises the Cashier admin endpoints over HTTP through the shared test host, using ApiTest's
 * helpers to send requests and read the JSON answers. The xUnit "Host" collection gives every test
 * the same host and store, so tests make their own users with NewUser and filter shared lists down
 * to that user's entries instead of expecting an empty store. Some tests first set state directly,
 * through Manager's policy and store or the plugin's live configuration, and then read it back
 * over the API. Stripe-backed actions are expected to stop at the licence with LicenseGate.Reason.
 */
using System.Net;
using Cashier.Billing;
using Cashier.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cashier.Tests.Api;

/// <summary>The admin's jobs in the dashboard.</summary>
[Collection("Host")]
public sealed class AdminTests(HostFixture host) : ApiTest(host)
{
    [Fact]
    public async Task StatusIsTheAdminsAndShowsTheLicenceAndRegistration()
    {
        // Three callers in turn: no token gives 401, an ordinary user's token gives 403, and Call,
        // given no token, gets through to the status.
        using (var anonymous = await Send("Cashier/Admin/Status", token: Anon))
        {
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        }

        var u = await NewUser();
        using (var user = await Send("Cashier/Admin/Status", token: u.Token))
        {
            Assert.Equal(HttpStatusCode.Forbidden, user.StatusCode);
        }

        var status = await Call("Cashier/Admin/Status");
        Assert.False((bool)status["Licensed"]!);
        Assert.Equal(LicenseGate.Reason, (string?)status["LicenseReason"]);
        Assert.Equal("ok", (string?)status["Registration"]);
    }

    [Fact]
    public async Task SecretsShowTheKeyMaskedAndRefuseAPublishableKey()
    {
        var key = "sk_test_" + Guid.NewGuid().ToString("N");
        Assert.True((bool)(await Call("Cashier/Admin/Secrets", new { StripeSecretKey = key }))["Ok"]!);
        // The mask keeps the first 9 characters and the last 5. For "sk_test_" followed by 32 hex
        // digits, that gives "sk_test_" and the first digit, then "…", then the last five digits.
        Assert.Equal(key[..9] + "…" + key[^5..], (string?)(await Call("Cashier/Admin/Status"))["StripeKey"]);
        var publishable = await Call("Cashier/Admin/Secrets", new { StripeSecretKey = "pk_test_" + Guid.NewGuid().ToString("N") });
        Assert.False((bool)publishable["Ok"]!);
        Assert.Contains("pk_", (string?)publishable["Message"]);
    }

    [Theory]
    [InlineData("Sync")]
    [InlineData("Webhook")]
    [InlineData("Reconcile")]
    public async Task StripeActionsStopAtTheLicence(string action)
    {
        // Each action is posted with an empty object, and each of the three must stop with Ok
        // false and LicenseGate.Reason as its message.
        var answer = await Call("Cashier/Admin/" + action, new { });
        Assert.False((bool)answer["Ok"]!);
        Assert.Equal(LicenseGate.Reason, (string?)answer["Message"]);
    }

    [Fact]
    public async Task SubscribersListOtherUsersButNotTheAdmin()
    {
        var u = await NewUser();
        // Ids in the list are compared as Guid "N" strings (32 hex digits, no hyphens), so the
        // admin's Guid is formatted the same way.
        var admin = Host.Services.GetRequiredService<Stubs.Jellyfin.Users>().Admin.Id.ToString("N");
        var others = (await Call("Cashier/Admin/Subscribers"))["Others"]!.AsArray().Select(o => (string?)o!["Id"]).ToList();
        Assert.Contains(u.Id, others);
        Assert.DoesNotContain(admin, others);
    }

    [Fact]
    public async Task SubscriberActionsAnswerEachAsItMay()
    {
        var u = await NewUser();
        Track(u.Id, u.Name);
        // The user starts shut out with no devices, so the Disabled check after "exempt" shows
        // that the exemption lifted this.
        Manager.Policy.Apply(u.Id, allow: false, devices: 0);

        Assert.True((bool)(await Act("exempt", u.Id))["Ok"]!);
        Assert.False(await Disabled(u.Id));
        Assert.Contains("/Cashier/Page?t=", (string?)(await Act("link", u.Id))["Url"]);
        Assert.False((bool)(await Act("email", u.Id))["Ok"]!);
        Assert.Equal("unknown_action", (string?)(await Act("frobnicate", u.Id))["Message"]);
        // manage is read as raw text instead of through Call, and it only has to mention
        // LicenseGate.Reason somewhere in the body.
        using var manage = await Send("Cashier/Admin/Subscriber", new { Action = "manage", UserId = u.Id });
        Assert.Contains(LicenseGate.Reason, await manage.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PaymentsAnswerNewestFirst()
    {
        var u = await NewUser();
        // The payments go straight into the store, the old one a minute earlier. Because the store
        // is shared, the answer is narrowed to invoice ids ending in this user's id before the
        // order is checked.
        Manager.Store.Write(d => d.Payments.AddRange(
            new Payment { InvoiceId = "in_old_" + u.Id, UserId = u.Id, At = DateTimeOffset.UtcNow.AddMinutes(-1) },
            new Payment { InvoiceId = "in_new_" + u.Id, UserId = u.Id, At = DateTimeOffset.UtcNow }));
        var ours = (await Call("Cashier/Admin/Payments")).AsArray()
            .Select(p => (string?)p!["InvoiceId"]).Where(id => id!.EndsWith(u.Id, StringComparison.Ordinal));
        Assert.Equal(["in_new_" + u.Id, "in_old_" + u.Id], ours);
    }

    [Fact]
    public async Task JournalAnswersNewestFirst()
    {
        var u = await NewUser();
        Track(u.Id, u.Name);
        await Act("exempt", u.Id);
        await Act("unexempt", u.Id);
        var ours = (await Call("Cashier/Admin/Journal")).AsArray()
            .Where(j => (string?)j!["UserId"] == u.Id && (string?)j["Kind"] == "exempt").Select(j => (string?)j!["Text"]);
        // exempt and then unexempt log entries whose Text is "on" and "off". Read newest first,
        // that gives off, on.
        Assert.Equal(["off", "on"], ours);
    }

    [Fact]
    public async Task SavedSettingsKeepAPlansStripePriceUnlessItChanged()
    {
        var plans = Plugin.Instance!.Configuration.Plans;
        // The prices are set on the live configuration before the page is fetched, so the GET
        // below returns them.
        plans.Single(p => p.Id == "month-1").StripePriceId = "price_kept";
        plans.Single(p => p.Id == "year-1").StripePriceId = "price_dropped";
        var path = $"Plugins/{Plugin.PluginId}/Configuration";

        // The page sends no price for the plan it left alone, and changes the devices of another.
        var page = await Call(path);
        var sent = page["Plans"]!.AsArray();
        // A null price stands for the page leaving month-1 alone, and the save must keep
        // price_kept rather than clear it.
        sent.Single(p => (string?)p!["Id"] == "month-1")!["StripePriceId"] = null;
        sent.Single(p => (string?)p!["Id"] == "year-1")!["Devices"] = 9;
        using (var save = await Send(path, page))
        {
            Assert.True(save.IsSuccessStatusCode);
        }

        var saved = (await Call(path))["Plans"]!.AsArray();
        Assert.Equal("price_kept", (string?)saved.Single(p => (string?)p!["Id"] == "month-1")!["StripePriceId"]);
        Assert.Null((string?)saved.Single(p => (string?)p!["Id"] == "year-9")!["StripePriceId"]);
    }
}
