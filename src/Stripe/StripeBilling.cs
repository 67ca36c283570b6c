/*
 * Wraps a StripeClient to talk to the Stripe REST API. It reads the account and keeps one product,
 * one price per plan and a billing portal configuration in step with local settings. It also
 * creates checkout and portal sessions, fetches and cancels subscriptions, pages through events
 * and replaces the webhook endpoint. The Ensure methods and CreateWebhookEndpointAsync take a
 * stored Stripe id and reuse that object while it exists. When Stripe answers with the error code
 * resource_missing, they create a new object instead. The new id is either returned or written
 * onto the plan. WebhookEvents is the single list used both when creating the webhook endpoint and
 * when EventsSinceAsync catches up. SubscriptionIdOf maps any of those events to the subscription
 * it concerns.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Cashier.Billing;

namespace Cashier.Stripe;

/// <summary>
/// Ce vorbește plugin-ul cu Stripe. Stripe păstrează abonamentele și plățile; noi ținem doar legătura
/// dintre utilizatorul Jellyfin și abonamentul Stripe.
/// </summary>
public sealed class StripeBilling(StripeClient client)
{
    private readonly StripeClient _client = client;

    public StripeClient Client => _client;

    /// <summary>Evenimentele Stripe pe care le primește webhook-ul și pe care le citește reconcilierea.</summary>
    public static readonly string[] WebhookEvents =
    [
        "checkout.session.completed",
        "customer.subscription.created",
        "customer.subscription.updated",
        "customer.subscription.deleted",
        "customer.subscription.paused",
        "customer.subscription.resumed",
        "invoice.paid",
        "invoice.payment_failed"
    ];

    // ===== cont, produs, pret, portal =====

    public async Task<(string Id, string DisplayName, bool ChargesEnabled)> AccountAsync(CancellationToken ct)
    {
        var account = await _client.GetAsync("v1/account", null, ct).ConfigureAwait(false);
        var settings = StripeClient.Obj(account, "settings");
        var dashboard = StripeClient.Obj(settings, "dashboard");
        // The name comes from the dashboard display name, then the business profile name, then the
        // account email, and is empty if none is set.
        var name = StripeClient.Str(dashboard, "display_name")
            ?? StripeClient.Str(StripeClient.Obj(account, "business_profile"), "name")
            ?? StripeClient.Str(account, "email")
            ?? string.Empty;

        return (
            StripeClient.Str(account, "id") ?? string.Empty,
            name,
            StripeClient.Bool(account, "charges_enabled"));
    }

    /// <summary>Un singur produs per server; dacă cel stocat a dispărut, se face altul.</summary>
    public async Task<string?> EnsureProductAsync(string? productId, string name, string serverId, CancellationToken ct)
    {
        // With no stored id, the method skips the lookup and creates a product.
        if (!string.IsNullOrEmpty(productId))
        {
            try
            {
                var existing = await _client.GetAsync("v1/products/" + productId, null, ct).ConfigureAwait(false);

                // An inactive product is not reused. Control falls through to creating a new one.
                if (StripeClient.Bool(existing, "active"))
                {
                    // The product is renamed only when the stored name differs, so an unchanged
                    // name costs one GET and no POST.
                    if (StripeClient.Str(existing, "name") != name)
                    {
                        await _client.PostAsync("v1/products/" + productId, new Dictionary<string, string> { ["name"] = name }, ct).ConfigureAwait(false);
                    }

                    return productId;
                }
            }
            catch (StripeException ex) when (ex.Code == "resource_missing")
            {
                // produsul vechi nu mai există
            }
        }

        // The extra string argument joins the server id with a fresh GUID, so each creation call
        // passes a distinct value. Errors other than resource_missing, here or in the lookup,
        // propagate to the caller.
        var created = await _client.PostAsync(
            "v1/products",
            new Dictionary<string, string>
            {
                ["name"] = name,
                ["type"] = "service",
                ["metadata[jellyfin_server_id]"] = serverId,
                ["metadata[created_by]"] = "cashier"
            },
            ct,
            "cashier-product-" + serverId + "-" + Guid.NewGuid().ToString("N")).ConfigureAwait(false);

        // Returns null if the response carries no id.
        return StripeClient.Str(created, "id");
    }

    /// <summary>Preturile Stripe sunt imuabile: schimbarea valorii cere un pret nou, iar cel vechi se dezactiveaza.</summary>
    public async Task EnsurePriceAsync(Plan plan, string productId, string currency, string serviceName, CancellationToken ct)
    {
        // The price is reused only if a price id is stored, the amount and currency are unchanged,
        // and setting its active flag to plan.Active succeeds. Short-circuiting means the
        // active-flag call runs only after the first three checks pass.
        if (!string.IsNullOrEmpty(plan.StripePriceId)
            && plan.StripeAmount == plan.Amount
            && plan.StripeCurrency == currency
            && await TrySetPriceActiveAsync(plan.StripePriceId, plan.Active, ct).ConfigureAwait(false))
        {
            return;
        }

        // Stripe prices are immutable, so a changed amount or currency retires the old price. For
        // example, Amount 800 against a stored 500 deactivates the old price and creates one at
        // 800. A price that no longer exists is ignored here.
        if (!string.IsNullOrEmpty(plan.StripePriceId))
        {
            await TrySetPriceActiveAsync(plan.StripePriceId, false, ct).ConfigureAwait(false);
        }

        var created = await _client.PostAsync(
            "v1/prices",
            new Dictionary<string, string>
            {
                ["product"] = productId,
                ["currency"] = currency,
                ["unit_amount"] = plan.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["recurring[interval]"] = plan.Interval,
                ["nickname"] = PlanLabel(plan, serviceName),
                ["active"] = plan.Active ? "true" : "false",
                ["metadata[cashier_plan]"] = plan.Id,
                ["metadata[devices]"] = plan.Devices.ToString(System.Globalization.CultureInfo.InvariantCulture)
            },
            ct).ConfigureAwait(false);

        // Recording the new id, amount and currency on the plan lets the next call with the same
        // values take the reuse path.
        plan.StripePriceId = StripeClient.Str(created, "id");
        plan.StripeAmount = plan.Amount;
        plan.StripeCurrency = currency;
    }

    /// <summary>
    /// Returns false only for resource_missing. Any other Stripe error propagates.
    /// </summary>
    private async Task<bool> TrySetPriceActiveAsync(string priceId, bool active, CancellationToken ct)
    {
        try
        {
            await _client.PostAsync("v1/prices/" + priceId, new Dictionary<string, string> { ["active"] = active ? "true" : "false" }, ct).ConfigureAwait(false);
            return true;
        }
        catch (StripeException ex) when (ex.Code == "resource_missing")
        {
            return false;
        }
    }

    /// <summary>
    /// For service "TV", 2 devices and interval "year", the label is "TV · 2 × year". Any interval
    /// other than "year" is labelled month.
    /// </summary>
    public static string PlanLabel(Plan plan, string serviceName)
        => FormattableString.Invariant($"{serviceName} · {plan.Devices} × {(plan.Interval == "year" ? "year" : "month")}");

    /// <summary>Pagina în care clientul își schimbă plata, vede facturile sau anulează.</summary>
    public async Task<string> EnsurePortalConfigurationAsync(
        string? configurationId,
        string productId,
        IEnumerable<string> priceIds,
        string returnUrl,
        string headline,
        CancellationToken ct)
    {
        // Indexed keys force a list of pairs. The portal lets customers edit email, address and
        // name, see invoices and update payment methods. Cancellation takes effect at period end,
        // and plan switches are invoiced immediately with proration.
        var form = new List<KeyValuePair<string, string>>
        {
            new("business_profile[headline]", headline),
            new("default_return_url", returnUrl),
            new("features[customer_update][enabled]", "true"),
            new("features[customer_update][allowed_updates][0]", "email"),
            new("features[customer_update][allowed_updates][1]", "address"),
            new("features[customer_update][allowed_updates][2]", "name"),
            new("features[invoice_history][enabled]", "true"),
            new("features[payment_method_update][enabled]", "true"),
            new("features[subscription_cancel][enabled]", "true"),
            new("features[subscription_cancel][mode]", "at_period_end"),
            new("features[subscription_update][enabled]", "true"),
            new("features[subscription_update][default_allowed_updates][0]", "price"),
            new("features[subscription_update][proration_behavior]", "always_invoice"),
            new("features[subscription_update][products][0][product]", productId)
        };

        // Prices are numbered 0, 1, 2… in the order the caller gives them, all under the single
        // product at index 0.
        var i = 0;
        foreach (var priceId in priceIds)
        {
            form.Add(new KeyValuePair<string, string>($"features[subscription_update][products][0][prices][{i++}]", priceId));
        }

        // With no prices, every subscription_update key is removed and the feature is posted as
        // disabled, so the portal offers no plan switching.
        if (i == 0)
        {
            form.RemoveAll(p => p.Key.StartsWith("features[subscription_update]", StringComparison.Ordinal));
            form.Add(new KeyValuePair<string, string>("features[subscription_update][enabled]", "false"));
        }

        // A stored configuration is updated in place with the whole form. If Stripe no longer has
        // it, control falls through to creation.
        if (!string.IsNullOrEmpty(configurationId))
        {
            try
            {
                await _client.PostAsync("v1/billing_portal/configurations/" + configurationId, form, ct).ConfigureAwait(false);
                return configurationId;
            }
            catch (StripeException ex) when (ex.Code == "resource_missing")
            {
                // configurația nu mai există: se face alta
            }
        }

        // created_by metadata is sent only when creating, not when updating.
        form.Add(new KeyValuePair<string, string>("metadata[created_by]", "cashier"));

        var created = await _client.PostAsync("v1/billing_portal/configurations", form, ct).ConfigureAwait(false);
        // The null-forgiving operator assumes Stripe always returns an id for a created
        // configuration.
        return StripeClient.Str(created, "id")!;
    }

    // ===== sesiuni =====

    public sealed class CheckoutRequest
    {
        /// <summary>
        /// When CustomerId is set it is used instead of Email. Email is sent only when there is no
        /// customer id.
        /// </summary>
        public string? CustomerId { get; set; }
        public string? Email { get; set; }
        public string PriceId { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string ServerId { get; set; } = string.Empty;
        public string SuccessUrl { get; set; } = string.Empty;
        public string CancelUrl { get; set; } = string.Empty;
        /// <summary>
        /// "auto" is the Stripe locale default here.
        /// </summary>
        public string Locale { get; set; } = "auto";
        public int TrialDays { get; set; }
        public bool AllowPromotionCodes { get; set; }
        public bool CollectBillingAddress { get; set; }
        public bool AutomaticTax { get; set; }
    }

    /// <summary>
    /// Creates a subscription-mode checkout for one unit of one price and returns the hosted
    /// payment URL. The session and the subscription both carry the Jellyfin user and server ids in
    /// metadata, and the subscription also carries the username. StripeSubscription.Parse later
    /// reads the user and server ids back from that metadata.
    /// </summary>
    public async Task<string> CreateCheckoutAsync(CheckoutRequest r, CancellationToken ct)
    {
        var form = new List<KeyValuePair<string, string>>
        {
            new("mode", "subscription"),
            new("line_items[0][price]", r.PriceId),
            new("line_items[0][quantity]", "1"),
            new("success_url", r.SuccessUrl),
            new("cancel_url", r.CancelUrl),
            new("client_reference_id", r.UserId),
            new("locale", r.Locale),
            new("metadata[jellyfin_user_id]", r.UserId),
            new("metadata[jellyfin_server_id]", r.ServerId),
            new("subscription_data[metadata][jellyfin_user_id]", r.UserId),
            new("subscription_data[metadata][jellyfin_server_id]", r.ServerId),
            new("subscription_data[metadata][jellyfin_username]", r.Username)
        };

        if (!string.IsNullOrEmpty(r.CustomerId))
        {
            form.Add(new KeyValuePair<string, string>("customer", r.CustomerId));

            // La un client existent, adresa și numele introduse la plată se salvează pe client.
            if (r.AutomaticTax || r.CollectBillingAddress)
            {
                // customer_update is sent only with an existing customer, and only when an address
                // is collected or tax is computed.
                form.Add(new KeyValuePair<string, string>("customer_update[address]", "auto"));
                form.Add(new KeyValuePair<string, string>("customer_update[name]", "auto"));
            }
        }
        else if (!string.IsNullOrEmpty(r.Email))
        {
            form.Add(new KeyValuePair<string, string>("customer_email", r.Email));
        }

        // A trial is sent only for a positive day count. Zero or negative values mean no trial.
        if (r.TrialDays > 0)
        {
            form.Add(new KeyValuePair<string, string>("subscription_data[trial_period_days]", r.TrialDays.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        if (r.AllowPromotionCodes)
        {
            form.Add(new KeyValuePair<string, string>("allow_promotion_codes", "true"));
        }

        // Adresa de facturare e obligatorie când e cerută explicit sau când o folosește Stripe Tax.
        if (r.CollectBillingAddress || r.AutomaticTax)
        {
            form.Add(new KeyValuePair<string, string>("billing_address_collection", "required"));
        }

        if (r.AutomaticTax)
        {
            form.Add(new KeyValuePair<string, string>("automatic_tax[enabled]", "true"));
        }

        var session = await _client.PostAsync("v1/checkout/sessions", form, ct).ConfigureAwait(false);
        // A response without a url raises a StripeException with status OK and null type and code.
        // Filters that match on resource_missing do not catch it.
        return StripeClient.Str(session, "url")
            ?? throw new StripeException(HttpStatusCode.OK, null, null, "Stripe nu a intors adresa de plata.");
    }

    public async Task<string?> CreatePortalSessionAsync(string customerId, string? configurationId, string returnUrl, string locale, CancellationToken ct)
    {
        var form = new Dictionary<string, string>
        {
            ["customer"] = customerId,
            ["return_url"] = returnUrl,
            ["locale"] = locale
        };
        // Without a stored configuration id, the configuration parameter is left out of the
        // request.
        if (!string.IsNullOrEmpty(configurationId))
        {
            form["configuration"] = configurationId;
        }

        var session = await _client.PostAsync("v1/billing_portal/sessions", form, ct).ConfigureAwait(false);
        // Returns null when the session carries no url.
        return StripeClient.Str(session, "url");
    }

    /// <summary>
    /// A missing subscription yields null. Any other Stripe error propagates.
    /// </summary>
    public async Task<StripeSubscription?> GetSubscriptionAsync(string id, CancellationToken ct)
    {
        try
        {
            return StripeSubscription.Parse(await _client.GetAsync("v1/subscriptions/" + id, null, ct).ConfigureAwait(false));
        }
        catch (StripeException ex) when (ex.Code == "resource_missing")
        {
            return null;
        }
    }

    /// <summary>Anulare imediată a abonamentului.</summary>
    public Task CancelSubscriptionAsync(string id, CancellationToken ct)
        => _client.DeleteAsync("v1/subscriptions/" + id, ct);

    // ===== evenimente, webhook =====

    /// <summary>Toate evenimentele de abonament de la un moment dat, în ordine cronologică — pentru urmărirea stării locale.</summary>
    public async Task<List<JsonElement>> EventsSinceAsync(DateTimeOffset since, CancellationToken ct)
    {
        // Requests 100 events per page for at most 50 pages, so one call collects up to 5000
        // events.
        var all = new List<JsonElement>();
        string? after = null;

        // The page cap bounds the loop even if has_more stays true.
        for (var page = 0; page < 50; page++)
        {
            var form = new List<KeyValuePair<string, string>>
            {
                new("limit", "100"),
                new("created[gte]", since.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture))
            };

            for (var i = 0; i < WebhookEvents.Length; i++)
            {
                form.Add(new KeyValuePair<string, string>($"types[{i}]", WebhookEvents[i]));
            }

            if (after is not null)
            {
                // Passing the last id already seen asks Stripe for the events after it in the
                // listing order.
                form.Add(new KeyValuePair<string, string>("starting_after", after));
            }

            var json = await _client.GetAsync("v1/events", form, ct).ConfigureAwait(false);
            var data = StripeClient.Obj(json, "data");
            // A missing or empty data array ends paging.
            if (data.ValueKind != JsonValueKind.Array || data.GetArrayLength() == 0)
            {
                break;
            }

            foreach (var evt in data.EnumerateArray())
            {
                all.Add(evt);
                // after always holds the id of the last event added, which becomes the cursor for
                // the next page.
                after = StripeClient.Str(evt, "id");
            }

            if (!StripeClient.Bool(json, "has_more"))
            {
                break;
            }
        }

        // Stripe lists newest first. Reversing gives oldest-first order, so events can be applied
        // in the order they happened.
        all.Reverse();
        return all;
    }

    /// <summary>
    /// Endpoint creat de plugin pentru acest server; cel vechi, dacă există, se șterge întâi.
    /// </summary>
    public async Task<(string Id, string Secret)> CreateWebhookEndpointAsync(string? existingId, string url, string serverId, CancellationToken ct)
    {
        // The old endpoint is deleted before a new one is created. If it is already gone, the
        // error is ignored and creation goes ahead.
        if (!string.IsNullOrEmpty(existingId))
        {
            try
            {
                await _client.DeleteAsync("v1/webhook_endpoints/" + existingId, ct).ConfigureAwait(false);
            }
            catch (StripeException ex) when (ex.Code == "resource_missing")
            {
                // endpoint deja șters manual
            }
        }

        var form = new List<KeyValuePair<string, string>>
        {
            new("url", url),
            new("api_version", StripeClient.ApiVersion),
            new("description", "Cashier for Jellyfin (" + serverId + ")"),
            new("metadata[jellyfin_server_id]", serverId),
            new("metadata[created_by]", "cashier")
        };

        for (var i = 0; i < WebhookEvents.Length; i++)
        {
            form.Add(new KeyValuePair<string, string>($"enabled_events[{i}]", WebhookEvents[i]));
        }

        var created = await _client.PostAsync("v1/webhook_endpoints", form, ct).ConfigureAwait(false);
        // Both the id and the signing secret are assumed present in the creation response.
        return (StripeClient.Str(created, "id")!, StripeClient.Str(created, "secret")!);
    }

    /// <summary>Abonamentul căruia îi schimbă starea evenimentul.</summary>
    public static string? SubscriptionIdOf(JsonElement evt)
    {
        // Subscription events give the object's own id, and checkout sessions give their
        // subscription field. Invoices use their subscription field, or else
        // parent.subscription_details.subscription. Any other object type yields null.
        var obj = StripeClient.Obj(StripeClient.Obj(evt, "data"), "object");
        return StripeClient.Str(obj, "object") switch
        {
            "subscription" => StripeClient.Str(obj, "id"),
            "checkout.session" => StripeClient.Id(obj, "subscription"),
            "invoice" => StripeClient.Id(obj, "subscription")
                ?? StripeClient.Id(StripeClient.Obj(StripeClient.Obj(obj, "parent"), "subscription_details"), "subscription"),
            _ => null
        };
    }
}
