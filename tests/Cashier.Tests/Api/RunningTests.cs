/*
 * Checks what the plugin does on its own inside the running host while the licence refuses. This
 * covers start-up wiring, leaving playback and edited policies alone, reacting to a deleted user,
 * passing sign-ups straight through, posting an admin notice, answering the cross-plugin bridge,
 * and sending no logs without consent. Each test makes fresh users, puts them on the plugin's
 * books with Track, then acts and observes through the host's own endpoints. Some checks wait a
 * fixed time or poll, because the plugin's reaction can come after the call returns.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using Cashier.Billing;
using Cashier.Integration;
using Cashier.Licensing;
using Xunit;

namespace Cashier.Tests.Api;

/// <summary>What the plugin does by itself in the running host, while the licence refuses.</summary>
[Collection("Host")]
public sealed class RunningTests(HostFixture host) : ApiTest(host)
{
    [Fact]
    public void StartBuildsTheLicenceClientTheManagerAndTheRegistrationLink()
    {
        // Start-up must have built the licence client, be in None mode, and have the registration
        // link ready; HostFixture waits for that link.
        Assert.NotNull(LicenseGate.Client);
        Assert.Equal(LicenseMode.None, LicenseGate.Mode);
        Assert.True(CashierHost.Manager?.Registration.IsReady);
    }

    [Fact]
    public async Task PlaybackOverThePlanIsNotStoppedWhileTheLicenceRefuses()
    {
        var u = await NewUser();
        // The user is on an active plan allowing one device, while two devices start playing
        // below. Both still playing shows the device limit is not enforced under a refused
        // licence.
        Track(u.Id, u.Name, s => (s.PlanId, s.Devices, s.Status, s.Access) = ("month-1", 1, "active", "active"));
        foreach (var device in new[] { "tv", "phone" })
        {
            using var client = Host.Client(u.Token);
            client.DefaultRequestHeaders.Add("X-Emby-Device-Id", device);
            (await client.PostAsJsonAsync("Sessions/Playing", new { ItemId = Guid.NewGuid() })).EnsureSuccessStatusCode();
        }

        // The pause gives any stopping time to happen before sessions are counted; both must still
        // be playing.
        await Task.Delay(300);
        var playing = (await Call("Sessions")).AsArray().Count(s => (string?)s!["UserId"] == u.Id && s["NowPlayingItem"] is not null);
        Assert.Equal(2, playing);
    }

    [Fact]
    public async Task AnEditedPolicyIsLeftAsSavedWhileTheLicenceRefuses()
    {
        var u = await NewUser();
        Track(u.Id, u.Name);
        // The plugin is enabled, so the edit gives it a real occasion to act. The policy sent back
        // is the user's own from GET /Users, with only MaxActiveSessions changed to 3.
        Plugin.Instance!.Configuration.Enabled = true;
        var policy = (await Call("Users")).AsArray().Single(x => (string?)x!["Id"] == u.Id)!["Policy"]!;
        policy["MaxActiveSessions"] = 3;
        using (var save = await Send($"Users/{u.Id}/Policy", policy))
        {
            Assert.True(save.IsSuccessStatusCode);
        }

        // The plugin looks at an edited policy two seconds after the save.
        await Task.Delay(2500);
        // Waiting 2.5 seconds covers the two-second delay; after it the user must still be
        // enabled.
        Assert.False(await Disabled(u.Id));
    }

    [Fact]
    public async Task ADeletedUsersSubscriberIsRemovedAndJournalled()
    {
        var u = await NewUser();
        Track(u.Id, u.Name);
        // The Jellyfin delete answers 204. The plugin must then drop the subscriber and write a
        // journal entry of kind deleted for that id.
        using (var delete = await Send("Users/" + u.Id, method: HttpMethod.Delete))
        {
            Assert.Equal(HttpStatusCode.NoContent, delete.StatusCode);
        }

        var subscribers = (await Call("Cashier/Admin/Subscribers"))["Subscribers"]!.AsArray();
        Assert.DoesNotContain(subscribers, s => (string?)s!["Data"]!["UserId"] == u.Id);
        Assert.Contains((await Call("Cashier/Admin/Journal")).AsArray(), j => (string?)j!["UserId"] == u.Id && (string?)j["Kind"] == "deleted");
    }

    [Fact]
    public async Task ASignUpGoesOnAtOnceWhileTheDeskIsClosed()
    {
        // The name is r plus ten hex characters of a new GUID, so each run signs up a user who
        // does not exist yet.
        var name = "r" + Guid.NewGuid().ToString("N")[..10];
        var answer = await Call("Registration/Register", new { Username = name, Email = name + "@localhost", Language = "en" }, Anon);
        Assert.Null((string?)answer["Link"]);
        var id = (string)answer["UserId"]!;
        // No pay link and Activate answering not_waiting show the sign-up was not held for
        // payment. The email is kept by registration, but no subscriber exists.
        Assert.Equal("not_waiting", Manager.Registration.Activate(id, "test"));
        Assert.Equal(name + "@localhost", Manager.Registration.FindByUser(id)?["email"]);
        Assert.Null(Manager.Store.Read(d => SubscriptionStore.Find(d, id)));
    }

    [Fact]
    public async Task AnAdminNoticeReachesTheActivityLog()
    {
        // A live subscription the Stripe stand-in does not know: deleting its user leaves the admin
        // a notice to cancel it by hand.
        await Call("Cashier/Admin/Secrets", new { StripeSecretKey = "sk_test_notice", StripeApiBase = Stand.StripeApi });
        var u = await NewUser();
        Track(u.Id, u.Name, s => (s.SubscriptionId, s.Status) = ("sub_unknown", "active"));
        (await Send("Users/" + u.Id, method: HttpMethod.Delete)).Dispose();

        // Polls up to 50 times, 100 ms apart, about five seconds in all, for an entry whose name
        // contains the username, because the notice can land after the delete returns.
        for (var i = 0; i < 50; i++)
        {
            var items = (await Call("System/ActivityLog/Entries"))["Items"]!.AsArray();
            if (items.Any(e => ((string?)e!["Name"])?.Contains(u.Name, StringComparison.Ordinal) == true))
            {
                return;
            }

            await Task.Delay(100);
        }

        Assert.Fail("No notice about " + u.Name + " in the activity log.");
    }

    [Fact]
    public async Task TheBridgeAnswersAnotherPlugin()
    {
        var u = await NewUser();
        Track(u.Id, u.Name, s => s.PlanId = "month-2");
        var plans = Plugin.Instance!.Configuration.Plans;
        // With the first plan made inactive, Plans must list exactly the active plan ids in the
        // same order.
        plans[0].Active = false;

        // The bridge reports not running here, even though the plugin is loaded.
        Assert.False(CashierBridge.IsRunning());
        Assert.Equal(plans.Where(p => p.Active).Select(p => p.Id), CashierBridge.Plans().Select(p => p[0]));
        // PlanFor finds the subscriber by the id in hyphenated upper-case form, not the N form it
        // was tracked under. It gives null for an id with no subscriber.
        Assert.Equal("month-2", CashierBridge.PlanFor(Guid.Parse(u.Id).ToString("D").ToUpperInvariant())?["PlanId"]);
        Assert.Null(CashierBridge.PlanFor(Guid.NewGuid().ToString()));
    }

    [Fact]
    public async Task UpkeepSendsNoLogsWithoutConsent()
    {
        await Call("Cashier/License/Logs/Consent", new { Enabled = false });
        var upkeep = LicenseEntryPoint.Instance!;
        // The private field _logsTried is read by reflection before and after one tick; an
        // unchanged value means no send was attempted.
        var tried = typeof(LicenseEntryPoint).GetField("_logsTried", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var before = tried.GetValue(upkeep);

        // One run of the upkeep the timer makes every minute.
        await (Task)typeof(LicenseEntryPoint).GetMethod("TickAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(upkeep, null)!;
        Assert.Equal(before, tried.GetValue(upkeep));
        // The tick also leaves AutoUpdate unset.
        Assert.Null(upkeep.AutoUpdate);
    }
}
