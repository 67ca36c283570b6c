using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cashier.Integration;
using Cashier.Licensing;
using Cashier.Localization;
using Cashier.Platform;
using Cashier.Stripe;
using Jellyfin.Database.Implementations.Entities;
using Microsoft.Extensions.Logging;
using MediaBrowser.Controller.QuickConnect;

namespace Cashier.Billing;

/// <summary>
/// Ties Stripe to Jellyfin access policy. Everything is keyed by the Jellyfin
/// user id — the Stripe customer id is just a reference we keep.
/// </summary>
public sealed class BillingManager
{
    private readonly ILogger _logger;
    private readonly Func<StripeClient>? _clientFactory;
    private readonly SemaphoreSlim _eventLock = new(1, 1);

    public BillingManager(
        string serverId,
        SubscriptionStore store,
        PolicyApplier policy,
        RegistrationLink registration,
        ILogger logger,
        Func<StripeClient>? clientFactory = null)
    {
        ServerId = serverId;
        Store = store;
        Policy = policy;
        Registration = registration;
        _logger = logger;
        _clientFactory = clientFactory;
    }

    public string ServerId { get; }

    public SubscriptionStore Store { get; }

    public PolicyApplier Policy { get; }

    public RegistrationLink Registration { get; }

    /// <summary>Used only by tests, which have no Jellyfin plugin instance.</summary>
    internal static PluginConfiguration? TestSettings { get; set; }

    /// <summary>
    /// The live plugin configuration. The setup steps edit this object in place
    /// and we persist it through <see cref="Plugin.SaveConfiguration"/>.
    /// </summary>
    public static PluginConfiguration Settings => Plugin.Instance?.Configuration ?? TestSettings ?? new PluginConfiguration();

    private static void SaveSettings() => Plugin.Instance?.SaveConfiguration();

    /// <summary>True once a Stripe secret key is stored.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Secrets.Current.StripeSecretKey);

    /// <summary>
    /// Why the cashier desk is off for new payments, or <c>null</c> when subscribing still works. Existing
    /// subscriptions are honoured regardless.
    /// </summary>
    public string? ClosedReason()
    {
        if (!LicenseGate.AllowsFull)
        {
            return "unavailable";
        }

        var cfg = Settings;
        // All of these must hold for new checkouts: enabled, a key, a product, and at least one
        // active plan with a Stripe price.
        return cfg.Enabled
            && IsConfigured
            && !string.IsNullOrEmpty(cfg.StripeProductId)
            && cfg.Plans.Any(p => p.Active && p.StripePriceId is not null)
            ? null
            : "closed";
    }

    /// <summary>
    /// A test factory replaces the real client. Otherwise the stored secret key is used, and this
    /// throws if none is set.
    /// </summary>
    public StripeBilling Stripe() => new(_clientFactory?.Invoke() ?? new StripeClient(Secrets.Current.StripeSecretKey!, baseUri: ApiBase()));

    /// <summary>
    /// The Stripe API base stored with the secrets (StripeApiBase), ending in '/' so the client's
    /// relative paths resolve under it; null when none is stored, which keeps Stripe's own address.
    /// </summary>
    private static Uri? ApiBase()
    {
        var stored = Secrets.Current.StripeApiBase?.Trim();
        return string.IsNullOrEmpty(stored) ? null : new Uri(stored.TrimEnd('/') + "/");
    }

    /// <summary>What the ticket is called on invoices and inside the portal.</summary>
    public string ServiceName => string.IsNullOrWhiteSpace(Settings.ServiceName) ? "Jellyfin" : Settings.ServiceName.Trim();

    /// <summary>The page Stripe sends customers back to — the same wallet everyone already knows.</summary>
    public string PublicBase => Settings.PublicUrl.Trim().TrimEnd('/');

    public string PageUrl(string? token = null, string? extra = null)
    {
        var url = PublicBase + "/Cashier/Page";
        var query = new List<string>();
        if (token is not null)
        {
            // The token is escaped. Any extra part is appended as given and must already be
            // encoded.
            query.Add("t=" + Uri.EscapeDataString(token));
        }

        if (extra is not null)
        {
            query.Add(extra);
        }

        return query.Count > 0 ? url + "?" + string.Join('&', query) : url;
    }

    /// <summary>A short-lived, stateless link that identifies the account without a Jellyfin sign-in.</summary>
    public string IssueLink(string userId, TimeSpan validity) => PayLinks.Issue(Secrets.Current.LinkSecret, userId, DateTimeOffset.UtcNow.Add(validity));

    // --- Stripe catalogue --------------------------------------------------

    /// <summary>Creates the product and one price per plan, and publishes the portal configuration.</summary>
    public async Task<string> SyncCatalogAsync(CancellationToken ct)
    {
        LicenseGate.Require();
        var cfg = Settings;
        var stripe = Stripe();

        var account = await stripe.AccountAsync(ct).ConfigureAwait(false);
        // Ids from the previous account are cleared before any Ensure call, so each Ensure call
        // creates objects in the new account instead of looking up stale ids.
        if (cfg.StripeAccountId != account.Id)
        {
            // Switching the account invalidates every object id from the previous one.
            cfg.StripeProductId = null;
            cfg.StripePortalConfigurationId = null;
            cfg.StripeWebhookEndpointId = null;
            foreach (var plan in cfg.Plans)
            {
                plan.StripePriceId = null;
                plan.StripeAmount = 0;
            }

            cfg.StripeAccountId = account.Id;
        }

        // The currency is normalised to lowercase before any price is created, so comparisons and
        // the stored value agree.
        cfg.Currency = (cfg.Currency ?? "eur").Trim().ToLowerInvariant();
        cfg.StripeProductId = await stripe.EnsureProductAsync(cfg.StripeProductId, ServiceName, ServerId, ct).ConfigureAwait(false);
        foreach (var plan in cfg.Plans)
        {
            // The plan id is rebuilt from interval and devices. Renaming a plan cannot change the
            // key that access decisions use.
            plan.Id = Plan.MakeId(plan.Interval, plan.Devices); // keep the access-attribute keys canonical.
            await stripe.EnsurePriceAsync(plan, cfg.StripeProductId, cfg.Currency, ServiceName, ct).ConfigureAwait(false);
        }

        // Sorted by interval, then devices, so the portal lists plans in a stable order.
        var prices = cfg.Plans.Where(p => p.Active && p.StripePriceId is not null)
            .OrderBy(p => p.Interval)
            .ThenBy(p => p.Devices)
            .Select(p => p.StripePriceId!)
            .ToList();
        // The portal needs a return URL. Without a public address, the portal configuration is
        // left as it was.
        if (PublicBase.Length > 0)
        {
            cfg.StripePortalConfigurationId =
                await stripe.EnsurePortalConfigurationAsync(cfg.StripePortalConfigurationId, cfg.StripeProductId, prices, PageUrl(), ServiceName, ct).ConfigureAwait(false);
        }

        SaveSettings();
        var message = $"{account.DisplayName} ({account.Id}{(stripe.Client.IsTestMode ? ", test" : string.Empty)}): {prices.Count} prețuri active";
        Journal("catalog", null, message);
        return message;
    }

    /// <summary>Registers the webhook endpoint and keeps its signing secret encrypted.</summary>
    public async Task<string> ConfigureWebhookAsync(CancellationToken ct)
    {
        LicenseGate.Require();
        // The scheme check ignores case. An empty address fails here too.
        if (PublicBase.Length == 0 || !PublicBase.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(L.T("Adresa publică trebuie să fie https:// ca Stripe să poată trimite evenimente.", "The public address must be https:// for Stripe to send events."));
        }

        var cfg = Settings;
        var (endpointId, secret) = await Stripe().CreateWebhookEndpointAsync(cfg.StripeWebhookEndpointId, PublicBase + "/Cashier/Stripe/Webhook", ServerId, ct).ConfigureAwait(false);
        cfg.StripeWebhookEndpointId = endpointId;
        // The new signing secret replaces the old one at once. Events signed with the old secret
        // fail verification from now on.
        Secrets.Update(s => s.StripeWebhookSecret = secret);
        SaveSettings();
        Journal("webhook", null, "Endpoint " + endpointId);
        return endpointId;
    }

    /// <summary>
    /// A user who registered through Cashier Registration and asked for an account must pay first.
    /// Returns the link Registration should send in its confirmation, so it waits for payment instead
    /// of activating. <c>null</c> leaves Registration untouched when the shop is closed.
    /// </summary>
    public string? OnAccountCreated(IReadOnlyDictionary<string, string?> account)
    {
        // With the shop closed, or with no user id, Registration proceeds on its own and no
        // subscriber is created.
        if (ClosedReason() is not null || !account.TryGetValue("userId", out var userId) || string.IsNullOrEmpty(userId))
        {
            return null;
        }

        var now = DateTimeOffset.UtcNow;
        Store.Write(d =>
        {
            var sub = SubscriptionStore.GetOrAdd(d, userId, account.GetValueOrDefault("username") ?? string.Empty, now);
            sub.Email = account.GetValueOrDefault("email") ?? sub.Email;
            sub.FromRegistration = true;
            sub.UpdatedAt = now;
            SubscriptionStore.Log(d, now, "registered", sub, L.T("Cont nou din Înregistrare, așteaptă plata", "New account from Registration, waiting for payment"));
        });

        // No access until paid: the plugin policy is what keeps the account out of the library.
        Policy.Apply(userId, allow: false, devices: 0);
        return PageUrl(IssueLink(userId, TimeSpan.FromDays(7)));
    }

    /// <summary>Opens Checkout for the chosen plan, or the self-service portal when a subscription already exists.</summary>
    public async Task<LinkResult> CheckoutAsync(string userId, string planId, string? locale, CancellationToken ct, string? quickConnectCode = null)
    {
        // An account created with a Quick Connect code in hand gets logged in just after it pays. Remember
        // the code before any early return so a closed shop still finishes the login.
        var qc = new string([.. (quickConnectCode ?? string.Empty).Where(char.IsDigit)]);
        var qcQuery = qc.Length == 6 ? "&qc=1" : string.Empty;
        if (qc.Length == 6)
        {
            var qcUser = Policy.Find(userId);
            if (qcUser is not null)
            {
                Store.Write(d =>
                {
                    var sub = SubscriptionStore.GetOrAdd(d, userId, qcUser.Username, DateTimeOffset.UtcNow);
                    sub.QuickConnectCode = qc;
                    sub.QuickConnectError = null;
                });
            }
        }

        var closed = ClosedReason();
        if (closed is not null)
        {
            // A stored Quick Connect code survives this return. It is authorised later when
            // Evaluate grants access.
            return LinkResult.Fail(closed);
        }

        var cfg = Settings;
        var plan = cfg.Plans.FirstOrDefault(p => p.Id == planId && p.Active && p.StripePriceId is not null);
        var user = Policy.Find(userId);
        if (plan is null || user is null)
        {
            return LinkResult.Fail("invalid");
        }
        var existing = Store.Read(d => SubscriptionStore.Find(d, userId));
        // A customer who still has access and a live Stripe subscription is sent to the portal to
        // change plan. A second checkout would create a parallel subscription.
        var livePortal = existing is not null
            && AccessDecision.Allows(AccessDecision.Decide(existing, Grace, DateTimeOffset.UtcNow))
            && !string.IsNullOrEmpty(existing.CustomerId)
            && existing.Status is "active" or "trialing" or "past_due";
        if (livePortal)
        {
            return await PortalAsync(userId, locale, ct).ConfigureAwait(false);
        }

        // Registration already holds the e-mail the person typed; reuse it instead of asking twice.
        IReadOnlyDictionary<string, string?>? reg = Registration.IsReady ? Registration.FindByUser(userId) : null;
        var link = IssueLink(userId, TimeSpan.FromDays(7));

        var stripe = Stripe();
        var url = await stripe.CreateCheckoutAsync(new StripeBilling.CheckoutRequest
        {
            PriceId = plan.StripePriceId!,
            UserId = userId,
            Username = user.Name,
            ServerId = ServerId,
            CustomerId = existing?.CustomerId,
            Email = existing?.Email ?? reg?.GetValueOrDefault("email"),
            TrialDays = existing?.TrialUsed == true ? 0 : Math.Max(0, cfg.TrialDays),
            SuccessUrl = PageUrl(link, "paid=1" + qcQuery),
            CancelUrl = PageUrl(link, qcQuery.Length > 0 ? qcQuery[1..] : null),
            Locale = locale,
            AllowPromotionCodes = cfg.AllowPromotionCodes,
            CollectBillingAddress = cfg.CollectBillingAddress,
            AutomaticTax = cfg.AutomaticTax,
        }, ct).ConfigureAwait(false);

        var now = DateTimeOffset.UtcNow;
        Store.Write(d =>
        {
            var sub = SubscriptionStore.GetOrAdd(d, userId, user.Name, now);
            SubscriptionStore.Log(d, now, "checkout", sub, L.T("A deschis plata pentru ", "Opened checkout for ") + plan.Id);
        });
        return new LinkResult { Url = url };
    }

    /// <summary>Stripe's own page for changing plan, card, invoices, cancelling.</summary>
    public async Task<LinkResult> PortalAsync(string userId, string? locale, CancellationToken ct)
    {
        if (!LicenseGate.AllowsFull || !IsConfigured)
        {
            return LinkResult.Fail("unavailable");
        }

        var sub = Store.Read(d => SubscriptionStore.Find(d, userId));
        // A subscriber with no Stripe customer has nothing to manage in the portal.
        if (sub?.CustomerId is null)
        {
            return LinkResult.Fail("no_customer");
        }

        var url = await Stripe().CreatePortalSessionAsync(sub.CustomerId, Settings.StripePortalConfigurationId, PageUrl(IssueLink(userId, TimeSpan.FromDays(7))), locale, ct).ConfigureAwait(false);
        return new LinkResult { Url = url };
    }

    // --- Webhook -----------------------------------------------------------

    /// <summary>Verifies the signature and processes the event. Safe to call for events we do not handle.</summary>
    public async Task<bool> HandleWebhookAsync(byte[] body, string? signature, CancellationToken ct)
    {
        var secret = Secrets.Current.StripeWebhookSecret;
        if (!WebhookSignature.Verify(signature, body, secret, DateTimeOffset.UtcNow))
        {
            _logger.LogWarning("Cashier: webhook respins (semnătură invalidă)");
            return false;
        }

        using var doc = System.Text.Json.JsonDocument.Parse(body);

        // A heartbeat, sent even while the licence is blocked, so an endpoint left pointing here
        // stops looking like it is quietly losing events.
        Store.Write(d => d.LastWebhookAt = DateTimeOffset.UtcNow);
        if (!LicenseGate.AllowsFull)
        {
            return true;
        }

        // Cloned because the JsonDocument is disposed when this method returns, while the element
        // is used across awaits.
        await ProcessEventAsync(doc.RootElement.Clone(), ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Catches up with Stripe (payments missed on the way) and runs the periodic work: the events since
    /// the last pass, with <paramref name="full"/> every tracked subscription read again, then access
    /// re-evaluated, reminders sent and long-suspended accounts deleted. "skipped" when nothing may run.
    /// </summary>
    public async Task<string> ReconcileAsync(bool full, CancellationToken ct)
    {
        if (!LicenseGate.AllowsFull || !Settings.Enabled || !IsConfigured)
        {
            return "skipped";
        }

        try
        {
            var stripe = Stripe();

            // A few minutes of overlap catch events created while the last pass ran; ProcessEventAsync
            // drops those already applied. The first pass looks one day back.
            var since = Store.Read(d => d.LastReconcileAt)?.AddMinutes(-5) ?? DateTimeOffset.UtcNow.AddDays(-1);
            var events = await stripe.EventsSinceAsync(since, ct).ConfigureAwait(false);
            foreach (var evt in events)
            {
                await ProcessEventAsync(evt, ct).ConfigureAwait(false);
                Store.Write(d => d.LastEventId = StripeClient.Str(evt, "id"));
            }

            var refreshed = 0;
            if (full)
            {
                var ids = Store.Read(d => d.Subscribers.Where(s => s.SubscriptionId is not null).Select(s => s.SubscriptionId!).ToList());
                foreach (var id in ids)
                {
                    if (await stripe.GetSubscriptionAsync(id, ct).ConfigureAwait(false) is { } sub)
                    {
                        ApplySubscription(sub);
                        refreshed++;
                    }
                }
            }

            // Evaluated again even when no event came, so a past_due account loses access once
            // GraceDays have passed.
            foreach (var userId in Store.Read(d => d.Subscribers.Where(s => !s.Exempt).Select(s => s.UserId).ToList()))
            {
                Evaluate(userId);
            }

            var reminded = await SendRemindersAsync().ConfigureAwait(false);

            // The Jellyfin account of a subscriber suspended for longer than DeleteSuspendedAfterDays is
            // deleted; Jellyfin's user-deleted event then removes the record through OnUserDeletedAsync.
            var deleted = 0;
            var days = Settings.DeleteSuspendedAfterDays;
            if (days > 0)
            {
                var now = DateTimeOffset.UtcNow;
                var expired = Store.Read(d => d.Subscribers
                    .Where(s => !s.Exempt && s.Access == AccessDecision.Suspended && s.SuspendedAt is { } at && now - at > TimeSpan.FromDays(days))
                    .ToList());
                foreach (var sub in expired)
                {
                    if (await Policy.DeleteAsync(sub.UserId).ConfigureAwait(false))
                    {
                        Journal("delete", sub, L.T($"Contul Jellyfin a fost șters după {days} zile de suspendare", $"The Jellyfin account was deleted after {days} days suspended"));
                        deleted++;
                    }
                }
            }

            Store.Write(d =>
            {
                d.LastReconcileAt = DateTimeOffset.UtcNow;
                d.LastReconcileError = null;
            });
            return L.T(
                $"{events.Count} evenimente, {refreshed} abonamente recitite, {reminded} mementouri, {deleted} conturi șterse",
                $"{events.Count} events, {refreshed} subscriptions re-read, {reminded} reminders, {deleted} accounts deleted");
        }
        catch (Exception ex) when (ex is StripeException or System.Net.Http.HttpRequestException)
        {
            _logger.LogWarning("Cashier: reconcilierea a eșuat: {0}", ex.Message);
            Store.Write(d => d.LastReconcileError = ex.Message);
            return "error: " + ex.Message;
        }
    }

    /// <summary>Applies one verified Stripe event. Exposed for tests.</summary>
    public async Task ProcessEventAsync(System.Text.Json.JsonElement evt, CancellationToken ct)
    {
        var id = StripeClient.Str(evt, "id");
        if (id is null)
        {
            return;
        }

        // One event at a time. The processed-id check and the final record below must not
        // interleave, or two deliveries of the same event could both pass the check.
        await _eventLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Duplicate deliveries stop here. The id is recorded only after every step succeeded,
            // so an event that threw part way is processed again when Stripe retries it.
            if (Store.Read(d => d.ProcessedEvents.ContainsKey(id)))
            {
                return; // already handled — webhooks repeat.
            }

            var type = StripeClient.Str(evt, "type") ?? string.Empty;
            var obj = StripeClient.Obj(StripeClient.Obj(evt, "data"), "object");

            // The customer link is written before the subscription is fetched. ApplySubscription
            // can then find the subscriber by the subscription id this step stored.
            if (type == "checkout.session.completed")
            {
                LinkCheckoutSession(obj);
            }

            var subId = StripeBilling.SubscriptionIdOf(evt);
            if (subId is not null)
            {
                // The subscription is re-read from Stripe rather than taken from the event body,
                // so an out-of-order event still applies the current state.
                var sub = await Stripe().GetSubscriptionAsync(subId, ct).ConfigureAwait(false);
                if (sub is not null)
                {
                    ApplySubscription(sub);
                }
            }

            if (type.StartsWith("invoice.", StringComparison.Ordinal))
            {
                // Every invoice.* event other than invoice.paid is recorded as "failed".
                RecordInvoice(obj, type == "invoice.paid" ? "paid" : "failed");
            }

            // The id is only recorded here, after all side effects. A throw above leaves it
            // unmarked.
            Store.Write(d => d.ProcessedEvents[id] = DateTimeOffset.UtcNow);
        }
        finally
        {
            _eventLock.Release();
        }
    }

    private void LinkCheckoutSession(System.Text.Json.JsonElement session)
    {
        var metadata = StripeClient.Obj(session, "metadata");

        // A checkout created by another Jellyfin server against the same account must not attach here.
        if (StripeClient.Str(metadata, "jellyfin_server_id") != ServerId)
        {
            return;
        }

        // client_reference_id wins. The user id in metadata is used only when the reference is
        // absent.
        var userId = StripeClient.Str(session, "client_reference_id") ?? StripeClient.Str(metadata, "jellyfin_user_id");
        var customer = StripeClient.Id(session, "customer");
        var email = StripeClient.Str(StripeClient.Obj(session, "customer_details"), "email");
        if (string.IsNullOrEmpty(userId))
        {
            return;
        }

        var user = Policy.Find(userId);
        var now = DateTimeOffset.UtcNow;
        Store.Write(d =>
        {
            var sub = SubscriptionStore.GetOrAdd(d, userId, user?.Name ?? string.Empty, now);
            // Null fields in the session never erase values that are already known.
            sub.CustomerId = customer ?? sub.CustomerId;
            sub.Email = email ?? sub.Email;
            sub.SubscriptionId = StripeClient.Id(session, "subscription") ?? sub.SubscriptionId;
            sub.UpdatedAt = now;
        });
    }

    private void RecordInvoice(System.Text.Json.JsonElement invoice, string outcome)
    {
        var invoiceId = StripeClient.Str(invoice, "id");
        var customer = StripeClient.Id(invoice, "customer");
        if (invoiceId is null)
        {
            return;
        }

        // Amounts stay in the currency's minor unit, e.g. 250 for 2.50 EUR.
        var amount = outcome == "paid" ? StripeClient.Long(invoice, "amount_paid") ?? 0 : StripeClient.Long(invoice, "amount_due") ?? 0;
        var now = DateTimeOffset.UtcNow;
        var sub = Store.Write(d =>
        {
            // Invoices are matched to a subscriber only by customer id. An invoice for a customer
            // not yet linked is ignored, and the same invoice can be recorded again on a later
            // retry once the link exists.
            var owner = d.Subscribers.FirstOrDefault(x => x.CustomerId is not null && x.CustomerId == customer);
            // A paid and a failed row may both exist for one invoice. Only the same invoice with
            // the same outcome is a duplicate.
            if (owner is null || d.Payments.Any(p => p.InvoiceId == invoiceId && p.Outcome == outcome))
            {
                return null;
            }

            d.Payments.Add(new Payment
            {
                InvoiceId = invoiceId,
                UserId = owner.UserId,
                Username = owner.Username,
                Amount = amount,
                Currency = StripeClient.Str(invoice, "currency") ?? Settings.Currency,
                Outcome = outcome,
                HostedInvoiceUrl = StripeClient.Str(invoice, "hosted_invoice_url"),
                At = StripeClient.Time(invoice, "created") ?? now,
            });
            SubscriptionStore.Log(d, now, outcome == "paid" ? "paid" : "payment_failed", owner, Money(amount, StripeClient.Str(invoice, "currency")));
            return owner;
        });

        if (sub is null)
        {
            return;
        }

        // Mail follows the ledger write: a webhook that repeats is dropped before this point.
        var url = StripeClient.Str(invoice, "hosted_invoice_url");
        var amountText = Money(amount, StripeClient.Str(invoice, "currency"));
        if (outcome == "paid" && amount > 0 && Settings.EmailInvoicePaid && !string.IsNullOrEmpty(sub.Email))
        {
            var lines = StripeClient.Obj(StripeClient.Obj(invoice, "lines"), "data");
            // The first line item's period end is the "paid until" date shown in the mail. With no
            // lines, "default" gives an Undefined element, so the lookup yields null and the
            // stored period end is used.
            var first = lines.ValueKind == System.Text.Json.JsonValueKind.Array && lines.GetArrayLength() > 0
                ? lines[0]
                : default;
            var periodEnd = StripeClient.Time(StripeClient.Obj(first, "period"), "end");
            // The mail is not awaited, so a slow mail server never holds the event lock.
            _ = SendCustomerMailAsync(sub, CustomerMail.Kind.Paid, new CustomerMail.Details
            {
                Amount = amountText,
                InvoiceUrl = url,
                Date = periodEnd ?? sub.CurrentPeriodEnd,
            });
        }
        else if (outcome == "failed" && Settings.EmailInvoiceFailed && !string.IsNullOrEmpty(sub.Email))
        {
            // Days of grace left, rounded up. For example, with 7 grace days and 2.5 days past
            // due, Ceiling(4.5) gives 5. Before PastDueSince is set the full grace is quoted.
            var days = sub.PastDueSince is { } since
                ? Math.Max(0, (int)Math.Ceiling((Grace - (now - since)).TotalDays))
                : Math.Max(0, Settings.GraceDays);
            _ = SendCustomerMailAsync(sub, CustomerMail.Kind.Failed, new CustomerMail.Details
            {
                Amount = amountText,
                InvoiceUrl = url,
                PayLink = PayLinkFor(sub),
                GraceDays = days,
            });
        }

        if (outcome == "paid" && amount > 0 && Settings.NotifyAdminOnPayment)
        {
            NotifyAdmin(L.T("Plată primită: " + sub.Username, "Payment received: " + sub.Username), Money(amount, StripeClient.Str(invoice, "currency")));
        }
        else if (outcome == "failed" && Settings.NotifyAdminOnFailure)
        {
            NotifyAdmin(L.T("Plată eșuată: " + sub.Username, "Payment failed: " + sub.Username), Money(amount, StripeClient.Str(invoice, "currency")));
        }
    }

    /// <summary>2.50 EUR, the way the customer and the card statement write it.</summary>
    public static string Money(long amount, string? currency) => (amount / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + (currency ?? "eur").ToUpperInvariant();

    // --- Entitlement -------------------------------------------------------

    /// <summary>After this long in grace the account is suspended even though Stripe is still retrying.</summary>
    private TimeSpan Grace => TimeSpan.FromDays(Math.Max(0, Settings.GraceDays));

    /// <summary>Applies a subscription that came from Stripe and re-evaluates access.</summary>
    public void ApplySubscription(StripeSubscription s)
    {
        // A missing server id is let through, so subscriptions without metadata can still match a
        // tracked subscriber by id.
        if (s.ServerId is not null && s.ServerId != ServerId)
        {
            return; // sibling Jellyfin server sharing the same Stripe account.
        }

        var now = DateTimeOffset.UtcNow;
        var plan = Settings.Plans.FirstOrDefault(p => p.StripePriceId == s.PriceId);

        var userId = Store.Write(d =>
        {
            // Lookup by Jellyfin user first, then by subscription id for events whose metadata has
            // no user.
            var sub = s.UserId is null ? null : SubscriptionStore.Find(d, s.UserId);
            sub ??= d.Subscribers.FirstOrDefault(x => x.SubscriptionId == s.Id);

            // Not tracked yet: start tracking it when the named Jellyfin account exists.
            if (sub is null && s.UserId is not null && s.ServerId == ServerId)
            {
                var user = Policy.Find(s.UserId);
                if (user is not null)
                {
                    sub = SubscriptionStore.GetOrAdd(d, s.UserId, user.Name, now);
                }
            }

            if (sub is null)
            {
                return null;
            }

            // A second subscription never overrides the one we already manage.
            if (sub.SubscriptionId is not null && sub.SubscriptionId != s.Id && IsLive(sub.Status) && !IsLive(s.Status))
            {
                return null;
            }

            if (sub.Status != s.Status)
            {
                SubscriptionStore.Log(d, now, "status", sub, sub.Status + " → " + s.Status);
            }

            // The grace clock starts at the first past_due seen and is kept across repeated
            // past_due updates. Any other status clears it.
            sub.PastDueSince = s.Status == "past_due" ? (sub.PastDueSince ?? now) : null;
            sub.SubscriptionId = s.Id;
            sub.Status = s.Status;
            sub.CustomerId = s.CustomerId ?? sub.CustomerId;
            sub.PriceId = s.PriceId;
            // When the price matches no configured plan, for instance after a price was replaced,
            // the previous plan, devices and interval are kept.
            sub.PlanId = plan?.Id ?? sub.PlanId;
            sub.Devices = plan?.Devices ?? sub.Devices;
            sub.Interval = plan?.Interval ?? sub.Interval;
            sub.CurrentPeriodEnd = s.CurrentPeriodEnd;
            sub.TrialEnd = s.TrialEnd;
            sub.CancelAtPeriodEnd = s.CancelAtPeriodEnd;
            // Once a trial has been seen it stays used, so a later checkout gets TrialDays 0.
            sub.TrialUsed = sub.TrialUsed || s.TrialEnd is not null;
            sub.UpdatedAt = now;
            return sub.UserId;
        });

        if (userId is not null)
        {
            Evaluate(userId);
        }
    }

    /// <summary>Subscription states that still grant access for now (grace included).</summary>
    private static bool IsLive(string? status) => status is "active" or "trialing" or "past_due";

    /// <summary>
    /// Recomputes the entitlement and pushes it onto the Jellyfin account. Safe to call repeatedly.
    /// </summary>
    public void Evaluate(string userId)
    {
        var now = DateTimeOffset.UtcNow;

        // Read, decide, write and log inside ONE lock. Two callers may race here, and a
        // read phase separate from the write would let both journal the same change.
        var (sub, before, decided) = Store.Write(d =>
        {
            var s = SubscriptionStore.Find(d, userId);
            if (s is null)
            {
                // A missing subscriber yields three nulls. The caller returns at once, so no
                // policy is touched for an untracked user.
                return (null!, null!, null!);
            }

            var was = s.Access;
            s.Access = AccessDecision.Decide(s, Grace, now);
            if (was != s.Access)
            {
                SubscriptionStore.Log(d, now, "access", s, was + " → " + s.Access);
            }

            return (s, was, s.Access);
        });

        // Exempt accounts are left exactly as the admin set them. Neither policy, Registration nor
        // Quick Connect is driven from here.
        if (sub is null || decided == AccessDecision.Exempt)
        {
            return;
        }

        var allowed = AccessDecision.Allows(decided);

        // Entitlement became real — only now may a self-registered account finish.
        if (allowed && sub.FromRegistration && Registration.IsReady)
        {
            var activation = Registration.Activate(userId, by: "Cashier");
            if (activation is not (null or "not_found" or "not_waiting"))
            {
                _logger.LogWarning("Cashier: Înregistrare nu a putut activa contul {0}: {1}", sub.Username, activation);
            }
        }

        // Policy is applied on every evaluation, not only on change. Repeated calls re-assert the
        // same state, which keeps Evaluate idempotent.
        Policy.Apply(userId, allowed, sub.Devices);
        if (allowed)
        {
            // Each call consumes any stored code, so a code is authorised at most once.
            AuthorizeQuickConnect(userId); // re-redeem a code the first approval could not wait for.
        }

        // Only a drop from active or grace into suspended stamps SuspendedAt and sends the
        // suspension mail. A subscriber already suspended, or one who was never paying, gets no
        // second mail.
        if (before != decided && before is AccessDecision.Active or AccessDecision.Grace && decided == AccessDecision.Suspended)
        {
            var suspendedAt = DateTimeOffset.UtcNow;
            Store.Write(d =>
            {
                var s = SubscriptionStore.Find(d, userId);
                if (s is not null)
                {
                    s.SuspendedAt = suspendedAt;
                }
            });
            if (Settings.EmailUserOnSuspend && !string.IsNullOrEmpty(sub.Email))
            {
                _ = SendCustomerMailAsync(sub, CustomerMail.Kind.Suspended, new CustomerMail.Details { PayLink = PayLinkFor(sub) });
            }
        }

        // Reactivation mail goes out only when SuspendedAt was set by the suspension branch above.
        // A first grant for a new account therefore does not read as "welcome back".
        if (before != decided && before == AccessDecision.Suspended && AccessDecision.Allows(decided))
        {
            if (sub.SuspendedAt is not null)
            {
                Store.Write(d =>
                {
                    var s = SubscriptionStore.Find(d, userId);
                    if (s is not null)
                    {
                        s.SuspendedAt = null;
                    }
                });
                if (Settings.EmailUserOnReactivate && !string.IsNullOrEmpty(sub.Email))
                {
                    _ = SendCustomerMailAsync(sub, CustomerMail.Kind.Reactivated, new CustomerMail.Details());
                }
            }
        }
    }

    /// <summary>
    /// The QuickConnect service, supplied by the host once it has loaded its plugins. Optional so the
    /// plugin works — just without the QR step — when this Jellyfin build has not wired it in.
    /// </summary>
    public IQuickConnect? QuickConnectService { get; set; }

    /// <summary>
    /// Approves a held Quick Connect ticket once the account is paid and active. The app redeems it
    /// itself: the TV polls, the customer enters the phone-side code, and Jellyfin signs them in.
    /// </summary>
    private void AuthorizeQuickConnect(string userId)
    {
        // Grab the code under the store lock, then call the service outside it.
        var code = Store.Write(d =>
        {
            var s = SubscriptionStore.Find(d, userId);
            var value = s?.QuickConnectCode;
            if (s is not null)
            {
                s.QuickConnectCode = null;
            }

            return value;
        });
        if (code is not null)
        {
            var quick = QuickConnectService;
            // A code is dropped without any attempt when the service is missing or disabled, or
            // when the user id is not a GUID.
            if (quick is not null && quick.IsEnabled && Guid.TryParse(userId, out var uid))
            {
                string? error = null;
                try
                {
                    // Blocks on the task because Evaluate is synchronous.
                    quick.AuthorizeRequest(uid, code).GetAwaiter().GetResult();
                    _logger.LogInformation("Cashier: Quick Connect aprobat pentru {0}", userId);
                }
                catch (Exception ex)
                {
                    // An expired code or a full session list — tell the customer rather than leaving
                    // their TV spinning with no way to find out.
                    error = ex.Message.Contains("maximum number of sessions", StringComparison.OrdinalIgnoreCase)
                        ? "max_sessions"
                        : "expired";
                    _logger.LogWarning("Cashier: codul Quick Connect nu a putut fi aprobat ({0}): {1}", error, ex.Message);
                }

                Store.Write(d =>
                {
                    var s = SubscriptionStore.Find(d, userId);
                    if (s is not null)
                    {
                        s.QuickConnectError = error;
                    }
                });
            }
        }

        if (Registration.IsReady)
        {
            Registration.AuthorizeQuickConnect(userId);
        }
    }

    /// <summary>Called by the admin page when parental limits change outside our control.</summary>
    public void OnPolicyChanged(string userId)
    {
        if (!LicenseGate.AllowsFull || !Settings.Enabled)
        {
            return;
        }

        var sub = Store.Read(d => SubscriptionStore.Find(d, userId));
        if (sub is not null && !sub.Exempt)
        {
            Evaluate(userId);
        }
    }

    /// <summary>Called when a Jellyfin account is deleted from the admin page.</summary>
    public async Task OnUserDeletedAsync(string userId, string username, CancellationToken ct)
    {
        var sub = Store.Read(d => SubscriptionStore.Find(d, userId));
        if (sub is null)
        {
            return;
        }

        var cancelled = false;
        // Cancellation at Stripe is tried only for a live subscription. The local record is
        // removed whether or not that succeeds.
        if (sub.SubscriptionId is not null && IsLive(sub.Status) && IsConfigured)
        {
            try
            {
                await Stripe().CancelSubscriptionAsync(sub.SubscriptionId, ct).ConfigureAwait(false);
                cancelled = true;
            }
            catch (Exception ex) when (ex is StripeException or System.Net.Http.HttpRequestException or TaskCanceledException)
            {
                _logger.LogWarning("Cashier: abonamentul contului șters {0} nu a putut fi anulat: {1}", username, ex.Message);
                NotifyAdmin(L.T("Anulează manual abonamentul lui " + username, "Cancel " + username + "'s subscription manually"), L.T("Contul Jellyfin a fost șters, dar abonamentul din Stripe nu a putut fi anulat: ", "The Jellyfin account was deleted but the Stripe subscription could not be cancelled: ") + sub.SubscriptionId);
            }
        }

        Store.Write(d =>
        {
            // The removal ignores case, since user ids may arrive with differing letter case.
            d.Subscribers.RemoveAll(x => string.Equals(x.UserId, userId, StringComparison.OrdinalIgnoreCase));
            SubscriptionStore.Log(d, DateTimeOffset.UtcNow, "deleted", sub, cancelled ? L.T("Contul Jellyfin a fost șters; abonamentul a fost anulat în Stripe", "The Jellyfin account was deleted; the subscription was cancelled in Stripe") : L.T("Contul Jellyfin a fost șters", "The Jellyfin account was deleted"));
        });
        if (cancelled)
        {
            NotifyAdmin(L.T("Abonament anulat: " + username, "Subscription cancelled: " + username), L.T("Contul Jellyfin a fost șters.", "The Jellyfin account was deleted."));
        }
    }

    // --- Manual registry management ----------------------------------------

    /// <summary>Puts an old account (or any other Jellyfin user) under management, or releases it again.</summary>
    public string? SetManaged(string userId, bool managed)
    {
        var user = Policy.Find(userId);
        if (user is null)
        {
            return "user_missing";
        }

        if (Policy.IsAdmin(user))
        {
            return "admin";
        }

        var now = DateTimeOffset.UtcNow;
        if (!managed)
        {
            Store.Write(d =>
            {
                var sub = SubscriptionStore.Find(d, userId);
                // A record with no Stripe subscription is simply removed. One linked to Stripe is
                // kept but exempted, so its history and id survive.
                if (sub is not null && sub.SubscriptionId is null)
                {
                    // A locally created placeholder has nothing at Stripe — remove it.
                    d.Subscribers.Remove(sub);
                }
                else if (sub is not null)
                {
                    sub.Exempt = true; // the admin decides from now on.
                }
            });
            // Released accounts get full access back. Zero devices is passed here as elsewhere
            // when access is granted without a plan.
            Policy.Apply(userId, allow: true, devices: 0);
            return null;
        }

        Store.Write(d =>
        {
            var sub = SubscriptionStore.GetOrAdd(d, userId, user.Name, now);
            sub.Exempt = false;
            SubscriptionStore.Log(d, now, "managed", sub, L.T("Adăugat de admin", "Added by admin"));
        });
        Evaluate(userId);
        return null;
    }

    /// <summary>Idempotent toggles used by the dashboard controls.</summary>
    public string? SetFlag(string userId, string flag, bool value)
    {
        var found = Store.Write(d =>
        {
            var sub = SubscriptionStore.Find(d, userId);
            if (sub is null)
            {
                return false;
            }

            // Unknown flag names are still journalled but change nothing besides the
            // re-evaluation.
            if (flag == "exempt")
            {
                sub.Exempt = value;
            }
            else if (flag == "suspend")
            {
                sub.ManualSuspend = value;
            }

            SubscriptionStore.Log(d, DateTimeOffset.UtcNow, flag, sub, value ? "on" : "off");
            return true;
        });
        if (!found)
        {
            return "not_found";
        }

        // Setting the exempt flag grants access here, because Evaluate returns early for exempt
        // accounts and would not apply the policy.
        if (flag == "exempt" && value)
        {
            Policy.Apply(userId, allow: true, devices: 0);
        }

        Evaluate(userId);
        return null;
    }

    /// <summary>
    /// E-mails a seven-day wallet link to a subscriber on demand: a forgotten password, a completed payment, or
    /// someone who cannot remember where the page is.
    /// </summary>
    public async Task<bool> EmailPayLinkAsync(Subscriber sub, bool suspended = false)
    {
        if (string.IsNullOrEmpty(sub.Email) || !Registration.IsReady || PublicBase.Length == 0)
        {
            return false;
        }

        var link = PageUrl(IssueLink(sub.UserId, TimeSpan.FromDays(7)));
        // Romanian is the default when Registration has no language for the user.
        var ro = (Registration.FindByUser(sub.UserId)?.GetValueOrDefault("language") ?? "ro").StartsWith("ro", StringComparison.OrdinalIgnoreCase);
        var subject = ro
            ? (suspended ? ServiceName + ": abonamentul a expirat" : ServiceName + ": linkul pentru abonament")
            : (suspended ? ServiceName + ": your subscription has ended" : ServiceName + ": your subscription link");
        var body = new System.Text.StringBuilder();
        body.AppendLine(ro ? "Salut, " + sub.Username + "!" : "Hi " + sub.Username + ",").AppendLine();
        body.AppendLine(suspended
            ? (ro ? "Contul tău a fost suspendat pentru că abonamentul nu mai este plătit." : "Your account was suspended because the subscription is no longer paid.")
            : (ro ? "Ai cerut linkul pentru abonament." : "You asked for your subscription link."));
        body.AppendLine(ro ? "Alege un plan sau gestionează plata aici (valabil 7 zile):" : "Choose a plan or manage your payment here (valid for 7 days):");
        body.AppendLine(link);
        try
        {
            return await Registration.SendEmailAsync(sub.Email!, subject, body.ToString()).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Cashier: e-mailul către {0} nu a plecat: {1}", sub.Username, ex.Message);
            return false;
        }
    }

    // --- Journal e-mails ---------------------------------------------------

    /// <summary>The page a customer comes back to to pay or to change the card. Null until an address is published.</summary>
    private string? PayLinkFor(Subscriber sub)
        => PublicBase.Length > 0 ? PageUrl(IssueLink(sub.UserId, TimeSpan.FromDays(7))) : null;

    /// <summary>Sends one customer mail through Registration, language taken from the account it was created in.</summary>
    public async Task<bool> SendCustomerMailAsync(Subscriber sub, CustomerMail.Kind kind, CustomerMail.Details details)
    {
        if (!LicenseGate.AllowsFull || string.IsNullOrEmpty(sub.Email) || !Registration.IsReady)
        {
            return false;
        }

        details.ServiceName = ServiceName;
        details.Username = sub.Username;
        var language = Registration.FindByUser(sub.UserId)?.GetValueOrDefault("language") ?? "ro";
        var (subject, body) = CustomerMail.Build(kind, details, language.StartsWith("ro", StringComparison.OrdinalIgnoreCase));
        try
        {
            var ok = await Registration.SendEmailAsync(sub.Email!, subject, body).ConfigureAwait(false);
            Journal(ok ? "email" : "email_failed", sub, subject);
            return ok;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Cashier: e-mailul către {0} nu a plecat: {1}", sub.Username, ex.Message);
            Journal("email_failed", sub, subject + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Tells every paid subscriber whose paid period ends within the configured number of days.
    /// A subscriber is reminded once per period end, so being woken twice a day does not multiply the e-mail.
    /// </summary>
    public async Task<int> SendRemindersAsync()
    {
        if (!LicenseGate.AllowsFull || !Settings.Enabled || !Settings.EmailInvoiceUpcoming)
        {
            return 0;
        }

        // The reminder window is held to 1 to 14 days whatever is configured.
        var days = Math.Clamp(Settings.InvoiceReminderDays, 1, 14);
        var now = DateTimeOffset.UtcNow;
        var due = Store.Read(d => d.Subscribers.Where(s => CustomerMail.ReminderDue(s, days, now)).ToList());
        var sent = 0;
        foreach (var sub in due)
        {
            // A trialing subscriber is reminded about the trial end, and the period end is the
            // fallback.
            var at = sub.Status == "trialing" ? sub.TrialEnd ?? sub.CurrentPeriodEnd : sub.CurrentPeriodEnd;
            var plan = Settings.Plans.FirstOrDefault(p => p.Id == sub.PlanId || (sub.PriceId is not null && p.StripePriceId == sub.PriceId));
            var ok = await SendCustomerMailAsync(sub, CustomerMail.Kind.Upcoming, new CustomerMail.Details
            {
                Date = at,
                Amount = plan is not null && plan.Amount > 0 ? Money(plan.Amount, plan.StripeCurrency ?? Settings.Currency) : null,
                PayLink = PayLinkFor(sub),
            }).ConfigureAwait(false);
            // ReminderSentFor is recorded only after a successful send, so a failed mail is
            // retried on the next run.
            if (ok)
            {
                Store.Write(d =>
                {
                    var s = SubscriptionStore.Find(d, sub.UserId);
                    if (s is not null)
                    {
                        s.ReminderSentFor = at;
                    }
                });
                sent++;
            }
        }

        return sent;
    }

    // --- Journal -----------------------------------------------------------

    public void Journal(string kind, Subscriber? sub, string text)
    {
        Store.Write(d => SubscriptionStore.Log(d, DateTimeOffset.UtcNow, kind, sub, text));
    }

    private void NotifyAdmin(string title, string text)
    {
        _logger.LogInformation("Cashier: {0} — {1}", title, text);
        // The event is raised synchronously, after the log entry.
        AdminNotified?.Invoke(title, text);
    }

    /// <summary>Raised for every notification meant for the administrator.</summary>
    public event Action<string, string>? AdminNotified;
}
