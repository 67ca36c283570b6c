using System.Text.Json;
using Cashier.Billing;
using Cashier.Platform;
using Cashier.Stripe;
using Cashier.Tests.Api;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Users;
using Xunit;

namespace Cashier.Tests.Billing;

/// <summary>
/// BillingManager and StripeBilling against the Stripe stand-in, on the host's live plugin. The licence
/// gate stays shut, so what lies behind it is driven directly, as ProcessEventAsync is exposed for.
/// The settings and secrets changed here are put back by <see cref="ApiTest"/>, as for the job tests.
/// </summary>
[Collection("Host")]
public sealed class BillingTests : ApiTest
{
    private const string Key = "sk_test_billing";
    private static readonly HttpClient Http = new();
    private readonly StripeBilling _stripe = new(new StripeClient(Key, baseUri: new Uri(Stand.StripeApi)));

    public BillingTests(HostFixture host)
        : base(host)
    {
        Secrets.Update(s => (s.StripeSecretKey, s.StripeApiBase) = (Key, Stand.StripeApi));
    }

    private static BillingManager M => Manager;

    private static PluginConfiguration Cfg => Plugin.Instance!.Configuration;

    [Fact]
    public async Task Catalog_MakesProductPricesAndPortal_AndReplacesThePriceWhoseAmountChanged()
    {
        // A null existing id asks for a new product, then each plan gets a price. The ids must
        // carry the prod_, price_ and bpc_ prefixes.
        var product = (await _stripe.EnsureProductAsync(null, "Films", M.ServerId, default))!;
        Plan[] plans = [new() { Id = "month-1", Amount = 500 }, new() { Id = "year-1", Interval = "year", Amount = 5000 }];
        foreach (var p in plans)
        {
            await _stripe.EnsurePriceAsync(p, product, "eur", "Films", default);
        }

        Assert.StartsWith("prod_", product);
        Assert.All(plans, p => Assert.StartsWith("price_", p.StripePriceId));
        Assert.NotEqual(plans[0].StripePriceId, plans[1].StripePriceId);
        Assert.StartsWith("bpc_", await _stripe.EnsurePortalConfigurationAsync(null, product, plans.Select(p => p.StripePriceId!), "http://127.0.0.1/Cashier/Page", "Films", default));

        // Asking again with an unchanged amount keeps the same price id.
        var old = plans[0].StripePriceId!;
        await _stripe.EnsurePriceAsync(plans[0], product, "eur", "Films", default);
        Assert.Equal(old, plans[0].StripePriceId);

        // Changing the amount from 500 to 600 makes a new price and records 600 as StripeAmount.
        // The old price must now read inactive, as the empty POST to it shows.
        plans[0].Amount = 600;
        await _stripe.EnsurePriceAsync(plans[0], product, "eur", "Films", default);
        Assert.NotEqual(old, plans[0].StripePriceId);
        Assert.Equal(600, plans[0].StripeAmount);
        Assert.False(StripeClient.Bool(await _stripe.Client.PostAsync("v1/prices/" + old, [], default), "active"));
    }

    [Fact]
    public async Task PaidCheckout_LinksCustomer_EnablesUserWithPlanDevices_AndRecordsTheInvoiceOnce()
    {
        var plan = await PlanAsync();
        var (user, _) = await Host.NewUserAsync("billing-paid");
        // The user starts disabled with no devices, so the enabled account and the device count
        // seen later come from the paid events.
        M.Policy.Apply(user, allow: false, devices: 0);

        var (customer, subscription) = await PayAsync(user, plan, M.ServerId);
        await FeedAsync(subscription);
        await FeedAsync(subscription); // the same events again, as a repeated webhook brings them

        // After both feeds there is one subscriber linked to the customer and subscription,
        // MaxActiveSessions equals the plan's two devices, and exactly one payment of 800 is
        // marked paid. So the repeated events were not counted twice.
        var sub = M.Store.Read(d => SubscriptionStore.Find(d, user))!;
        Assert.Equal((customer, subscription, "active", plan.Id, AccessDecision.Active), (sub.CustomerId, sub.SubscriptionId, sub.Status, sub.PlanId, sub.Access));
        Assert.False(PolicyOf(user).IsDisabled);
        Assert.Equal(2, PolicyOf(user).MaxActiveSessions);
        var paid = M.Store.Read(d => d.Payments.Where(p => p.UserId == user).ToList());
        Assert.Equal(("paid", 800L), (Assert.Single(paid).Outcome, paid[0].Amount));

        // A policy handed over with empty provider ids keeps the stored ones.
        JellyfinUserCompat.UpdateUserPolicy(Users, Guid.Parse(user), new UserPolicy { AuthenticationProviderId = "", PasswordResetProviderId = "" });
        Assert.Equal(("Default", "Default"), (PolicyOf(user).AuthenticationProviderId, PolicyOf(user).PasswordResetProviderId));
    }

    [Fact]
    public async Task PastDue_KeepsAccessInsideGrace_IsSuspendedPastIt_AndAnotherServersEventChangesNothing()
    {
        var plan = await PlanAsync();
        var (user, _) = await Host.NewUserAsync("billing-late");
        var (_, subscription) = await PayAsync(user, plan, M.ServerId);
        await FeedAsync(subscription);

        (await Http.PostAsync(Stand.StripeApi + "test/subscriptions/" + subscription + "/status", Form("past_due"))).EnsureSuccessStatusCode();
        await FeedAsync(subscription);
        Assert.Equal(AccessDecision.Grace, M.Store.Read(d => SubscriptionStore.Find(d, user)!.Access));
        Assert.False(PolicyOf(user).IsDisabled);

        // PastDueSince is set one day further back than GraceDays, for example 4 days back when
        // GraceDays is 3. Evaluate then moves access to Suspended and disables the user.
        M.Store.Write(d => SubscriptionStore.Find(d, user)!.PastDueSince = DateTimeOffset.UtcNow.AddDays(-Cfg.GraceDays - 1));
        M.Evaluate(user);
        Assert.Equal(AccessDecision.Suspended, M.Store.Read(d => SubscriptionStore.Find(d, user)!.Access));
        Assert.True(PolicyOf(user).IsDisabled);

        var (other, _) = await Host.NewUserAsync("billing-other-server");
        var payments = M.Store.Read(d => d.Payments.Count);
        // A checkout carrying another server id makes events this server must ignore: no
        // subscriber, no new payment, and the user left enabled.
        await FeedAsync((await PayAsync(other, plan, "another-server")).Subscription);
        Assert.Null(M.Store.Read(d => SubscriptionStore.Find(d, other)));
        Assert.Equal(payments, M.Store.Read(d => d.Payments.Count));
        Assert.False(PolicyOf(other).IsDisabled);
    }

    [Fact]
    public async Task Reconcile_IsSkippedWhileTheLicenceRefuses()
    {
        // Even with the plugin enabled, reconciliation answers skipped because the gate is shut.
        Cfg.Enabled = true;
        Assert.Equal("skipped", await M.ReconcileAsync(full: true, default));
    }

    /// <summary>One plan, month-2 at 8.00 EUR, with its price made in the stand-in.</summary>
    private async Task<Plan> PlanAsync()
    {
        // The plan becomes the only one in the live configuration; ApiTest restores the saved
        // plans.
        var plan = new Plan { Id = "month-2", Devices = 2, Amount = 800 };
        await _stripe.EnsurePriceAsync(plan, (await _stripe.EnsureProductAsync(null, "Films", M.ServerId, default))!, "eur", "Films", default);
        Cfg.Plans = [plan];
        return plan;
    }

    /// <summary>A checkout session for the user, completed by the test's own call to the stand-in.</summary>
    private async Task<(string Customer, string Subscription)> PayAsync(string user, Plan plan, string serverId)
    {
        var url = await _stripe.CreateCheckoutAsync(new StripeBilling.CheckoutRequest
        {
            PriceId = plan.StripePriceId!, UserId = user, Username = user, ServerId = serverId, Email = "payer@example.org",
            SuccessUrl = "http://127.0.0.1/ok", CancelUrl = "http://127.0.0.1/back",
        }, default);
        var done = await Http.PostAsync(Stand.StripeApi + "test/checkout/" + url.Split('/')[^1] + "/complete", Form("active"));
        using var json = JsonDocument.Parse(await done.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
        return (json.RootElement.GetProperty("customer").GetString()!, json.RootElement.GetProperty("subscription").GetString()!);
    }

    /// <summary>The subscription's events read back from the stand-in, applied oldest first.</summary>
    private async Task FeedAsync(string subscription)
    {
        // Events of the last five minutes are read back, and only those whose subscription id
        // matches are processed. This leaves out events made earlier in the run by other tests.
        foreach (var e in await _stripe.EventsSinceAsync(DateTimeOffset.UtcNow.AddMinutes(-5), default))
        {
            if (StripeBilling.SubscriptionIdOf(e) == subscription)
            {
                await M.ProcessEventAsync(e, default);
            }
        }
    }

    private static FormUrlEncodedContent Form(string status) => new([new("status", status)]);

    /// <summary>
    /// The host's own user manager, used to read the policy the plugin set.
    /// </summary>
    private IUserManager Users => (IUserManager)Host.Services.GetService(typeof(IUserManager))!;

    private UserPolicy PolicyOf(string id)
        => Users.GetUserPolicy(Users.GetUserById(Guid.Parse(id))!);
}
