// Stand-in for Stripe's REST API, the billing service the plugin talks to (not rebuilt here): an
// in-memory ASP.NET Core program answering only the calls StripeBilling and StripeClient make,
// form-encoded in, JSON out. It answers unpaid: its pages take no payment, and only a test's own
// call under /test/ completes a checkout session or changes a subscription's status. Every event is
// kept for v1/events and posted, signed with the endpoint's secret, to each webhook endpoint.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs.Stripe;

public static class StripeStub
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();

        // Every object by its id; the prefix (prod_, price_, cs_, sub_, …) tells its kind.
        var objects = new Dictionary<string, JsonObject>();
        var sessionForms = new Dictionary<string, Dictionary<string, string>>();
        var events = new List<JsonObject>();
        var gate = new Lock();

        JsonObject? Find(string prefix, string? id)
            => id is not null && id.StartsWith(prefix, StringComparison.Ordinal) && objects.TryGetValue(id, out var o) ? o : null;

        IResult Get(string prefix, string id)
        {
            lock (gate)
            {
                return Find(prefix, id) is { } o ? Json(o) : Missing(id);
            }
        }

        IResult Save(JsonObject o)
        {
            lock (gate)
            {
                objects[(string)o["id"]!] = o;
                return Json(o);
            }
        }

        IResult Update(string prefix, string id, Dictionary<string, string> f, params string[] fields)
        {
            lock (gate)
            {
                if (Find(prefix, id) is not { } o)
                {
                    return Missing(id);
                }

                foreach (var name in fields.Where(f.ContainsKey))
                {
                    o[name] = f[name] is "true" or "false" ? f[name] == "true" : f[name];
                }

                return Json(o);
            }
        }

        async Task Emit(string type, JsonObject obj)
        {
            JsonObject evt;
            List<(string Url, string Secret)> targets;
            lock (gate)
            {
                evt = new() { ["id"] = NewId("evt"), ["type"] = type, ["created"] = Now(), ["data"] = new JsonObject { ["object"] = obj.DeepClone() } };
                events.Add(evt);
                targets = [.. objects.Values.Where(o => o["enabled_events"] is not null && o["enabled_events"]!.AsArray().Any(e => (string?)e is "*" || (string?)e == type))
                    .Select(o => ((string)o["url"]!, (string)o["secret"]!))];
            }

            var body = evt.ToJsonString();
            foreach (var (url, secret) in targets)
            {
                var t = Now();
                var v1 = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(t + "." + body)));
                using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
                request.Headers.Add("Stripe-Signature", $"t={t},v1={v1}");
                // Each delivery is tried once: a failure is logged and dropped with no retry,
                // unlike Stripe, which retries failed webhook deliveries.
                try
                {
                    (await Http.SendAsync(request)).Dispose();
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    app.Logger.LogWarning("Stripe stand-in: webhook {Url} not reached: {Message}", url, ex.Message);
                }
            }
        }

        async Task<IResult> SetStatus(string id, string status, string type)
        {
            JsonObject? sub;
            lock (gate)
            {
                if ((sub = Find("sub_", id)) is not null)
                {
                    sub["status"] = status;
                }
            }

            if (sub is null)
            {
                return Missing(id);
            }

            await Emit(type, sub);
            return Get("sub_", id);
        }

        // The secret key is required on every API call; the account id is derived from it.
        app.Use(async (ctx, next) =>
        {
            // Any non-empty Bearer key passes, unchecked, while Stripe answers 401 to a key that
            // is not valid for an account.
            if (ctx.Request.Path.StartsWithSegments("/v1") && Key(ctx.Request) is null)
            {
                await Error(401, "You did not provide an API key.").ExecuteAsync(ctx);
                return;
            }

            await next();
        });

        // charges_enabled is fixed at false and the display name is fixed, where Stripe reports
        // the account's own settings.
        app.MapGet("/v1/account", (HttpRequest r) => Json(new()
        {
            ["id"] = "acct_" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Key(r)!)))[..16],
            ["charges_enabled"] = false,
            ["settings"] = new JsonObject { ["dashboard"] = new JsonObject { ["display_name"] = "Stripe stand-in" } },
        }));

        app.MapPost("/v1/products", async (HttpRequest r) =>
        {
            var f = await Form(r);
            return Save(new() { ["id"] = NewId("prod"), ["name"] = f.GetValueOrDefault("name"), ["active"] = true });
        });
        app.MapGet("/v1/products/{id}", (string id) => Get("prod_", id));
        app.MapPost("/v1/products/{id}", async (string id, HttpRequest r) => Update("prod_", id, await Form(r), "name", "active"));

        app.MapPost("/v1/prices", async (HttpRequest r) =>
        {
            var f = await Form(r);
            var product = f.GetValueOrDefault("product") ?? string.Empty;
            lock (gate)
            {
                if (Find("prod_", product) is null)
                {
                    return Missing(product);
                }
            }

            return Save(new()
            {
                ["id"] = NewId("price"), ["product"] = product, ["currency"] = f.GetValueOrDefault("currency"),
                ["unit_amount"] = long.Parse(f.GetValueOrDefault("unit_amount") ?? "0"), ["recurring"] = new JsonObject { ["interval"] = f.GetValueOrDefault("recurring[interval]") ?? "month" },
                ["active"] = f.GetValueOrDefault("active") != "false",
            });
        });
        app.MapPost("/v1/prices/{id}", async (string id, HttpRequest r) => Update("price_", id, await Form(r), "active"));

        app.MapPost("/v1/billing_portal/configurations", async (HttpRequest r) =>
        {
            var f = await Form(r);
            return Save(new() { ["id"] = NewId("bpc"), ["default_return_url"] = f.GetValueOrDefault("default_return_url") });
        });
        app.MapPost("/v1/billing_portal/configurations/{id}", async (string id, HttpRequest r) => Update("bpc_", id, await Form(r), "default_return_url"));

        app.MapPost("/v1/checkout/sessions", async (HttpRequest r) =>
        {
            var f = await Form(r);
            var id = NewId("cs_test");
            lock (gate)
            {
                var price = f.GetValueOrDefault("line_items[0][price]") ?? string.Empty;
                // Only the first line item's price and an optional customer are checked; mode,
                // which Stripe requires, and any further line items are never read.
                var missing = Find("price_", price) is null ? price : f.GetValueOrDefault("customer") is { } c && Find("cus_", c) is null ? c : null;
                if (missing is not null)
                {
                    return Missing(missing);
                }

                sessionForms[id] = f;
            }

            return Save(new()
            {
                ["id"] = id, ["object"] = "checkout.session", ["status"] = "open", ["payment_status"] = "unpaid", ["url"] = Base(r) + "page/" + id,
                ["cancel_url"] = f.GetValueOrDefault("cancel_url"), ["client_reference_id"] = f.GetValueOrDefault("client_reference_id"),
                ["customer"] = f.GetValueOrDefault("customer"), ["subscription"] = null, ["metadata"] = Meta(f, "metadata"),
            });
        });

        app.MapPost("/v1/billing_portal/sessions", async (HttpRequest r) =>
        {
            var f = await Form(r);
            var customer = f.GetValueOrDefault("customer") ?? string.Empty;
            lock (gate)
            {
                var missing = Find("cus_", customer) is null ? customer : f.GetValueOrDefault("configuration") is { } c && Find("bpc_", c) is null ? c : null;
                if (missing is not null)
                {
                    return Missing(missing);
                }
            }

            var id = NewId("bps");
            return Save(new() { ["id"] = id, ["customer"] = customer, ["return_url"] = f.GetValueOrDefault("return_url"), ["url"] = Base(r) + "page/" + id });
        });

        app.MapGet("/v1/subscriptions/{id}", (string id) => Get("sub_", id));
        app.MapDelete("/v1/subscriptions/{id}", (string id) => SetStatus(id, "canceled", "customer.subscription.deleted"));

        app.MapGet("/v1/events", (HttpRequest r) =>
        {
            var q = r.Query;
            long.TryParse(q["created[gte]"], out var since);
            var types = q.Where(p => p.Key.StartsWith("types[", StringComparison.Ordinal)).Select(p => p.Value.ToString()).ToHashSet();
            var limit = int.TryParse(q["limit"], out var l) ? Math.Clamp(l, 1, 100) : 10;
            lock (gate)
            {
                // Newest first; starting_after continues after the given id.
                var list = Enumerable.Reverse(events).Where(e => (long)e["created"]! >= since && (types.Count == 0 || types.Contains((string)e["type"]!)));
                if (q["starting_after"].ToString() is { Length: > 0 } after)
                {
                    list = list.SkipWhile(e => (string)e["id"]! != after).Skip(1);
                }

                var page = list.Take(limit + 1).ToList();
                return Json(new() { ["object"] = "list", ["has_more"] = page.Count > limit, ["data"] = new JsonArray([.. page.Take(limit).Select(e => e.DeepClone())]) });
            }
        });

        app.MapPost("/v1/webhook_endpoints", async (HttpRequest r) =>
        {
            var f = await Form(r);
            return Save(new()
            {
                ["id"] = NewId("we"), ["url"] = f.GetValueOrDefault("url"), ["secret"] = NewId("whsec"),
                ["enabled_events"] = new JsonArray([.. f.Where(p => p.Key.StartsWith("enabled_events[", StringComparison.Ordinal)).Select(p => JsonValue.Create(p.Value))]),
            });
        });
        app.MapDelete("/v1/webhook_endpoints/{id}", (string id) =>
        {
            lock (gate)
            {
                return Find("we_", id) is null ? Missing(id) : Json(new() { ["id"] = id, ["deleted"] = objects.Remove(id) });
            }
        });

        // What a checkout, portal or invoice url opens: nothing can be paid or changed here.
        app.MapGet("/page/{id}", (string id) =>
        {
            lock (gate)
            {
                return !objects.TryGetValue(id, out var o) ? Results.NotFound() : Results.Content(
                    $"<!doctype html><meta charset=\"utf-8\"><title>Stripe stand-in</title><p>Stripe stand-in, {WebUtility.HtmlEncode(id)}: no payment can be made here.</p>"
                    + ((o["cancel_url"] ?? o["return_url"]) is { } back ? $"<p><a href=\"{WebUtility.HtmlEncode((string?)back)}\">Back</a></p>" : string.Empty),
                    "text/html");
            }
        });

        // Test only: completes an open checkout session with the subscription status given (paid unless
        // the status is other than active or trialing).
        app.MapPost("/test/checkout/{id}/complete", async (string id, HttpRequest r) =>
        {
            var f = await Form(r);
            JsonObject session, sub, invoice;
            lock (gate)
            {
                if (Find("cs_", id) is not { } cs || (string?)cs["status"] != "open")
                {
                    return Error(400, $"No open Checkout Session '{id}'.");
                }

                var sf = sessionForms[id];
                var price = objects[sf["line_items[0][price]"]];
                var trialDays = int.TryParse(sf.GetValueOrDefault("subscription_data[trial_period_days]"), out var td) ? td : 0;
                var status = f.GetValueOrDefault("status") ?? (trialDays > 0 ? "trialing" : "active");
                var paid = status is "active" or "trialing";
                var customer = (string?)cs["customer"] ?? NewId("cus");
                objects.TryAdd(customer, new() { ["id"] = customer, ["email"] = sf.GetValueOrDefault("customer_email") });

                var now = DateTimeOffset.UtcNow;
                // The period always lasts one interval, because recurring[interval_count] is never
                // stored or read; Stripe lengthens the period by that count.
                var end = (string?)price["recurring"]!["interval"] switch { "year" => now.AddYears(1), "week" => now.AddDays(7), "day" => now.AddDays(1), _ => now.AddMonths(1) };
                var subId = NewId("sub");
                sub = new()
                {
                    ["id"] = subId, ["object"] = "subscription", ["status"] = status, ["customer"] = customer,
                    ["metadata"] = Meta(sf, "subscription_data[metadata]"), ["trial_end"] = trialDays > 0 ? now.AddDays(trialDays).ToUnixTimeSeconds() : null,
                    ["items"] = new JsonObject { ["data"] = new JsonArray(new JsonObject { ["price"] = price.DeepClone(), ["current_period_end"] = end.ToUnixTimeSeconds() }) },
                };
                var amount = trialDays > 0 ? 0 : (long)price["unit_amount"]!;
                var invoiceId = NewId("in");
                invoice = new()
                {
                    ["id"] = invoiceId, ["object"] = "invoice", ["customer"] = customer, ["status"] = paid ? "paid" : "open", ["currency"] = price["currency"]!.DeepClone(),
                    ["amount_due"] = amount, ["amount_paid"] = paid ? amount : 0, ["created"] = Now(), ["hosted_invoice_url"] = Base(r) + "page/" + invoiceId,
                    ["parent"] = new JsonObject { ["subscription_details"] = new JsonObject { ["subscription"] = subId } },
                    ["lines"] = new JsonObject { ["data"] = new JsonArray(new JsonObject { ["period"] = new JsonObject { ["start"] = now.ToUnixTimeSeconds(), ["end"] = end.ToUnixTimeSeconds() } }) },
                };
                objects[subId] = sub;
                objects[invoiceId] = invoice;
                cs["status"] = "complete";
                cs["payment_status"] = !paid ? "unpaid" : amount == 0 ? "no_payment_required" : "paid";
                cs["customer"] = customer;
                cs["subscription"] = subId;
                cs["customer_details"] = new JsonObject { ["email"] = objects[customer]["email"]?.DeepClone() };
                session = cs;
            }

            await Emit("checkout.session.completed", session);
            await Emit("customer.subscription.created", sub);
            await Emit((string?)invoice["status"] == "paid" ? "invoice.paid" : "invoice.payment_failed", invoice);
            return Get("cs_", id);
        });

        // Test only: sets a subscription's status (past_due, canceled, …).
        app.MapPost("/test/subscriptions/{id}/status", async (string id, HttpRequest r) =>
            (await Form(r)).GetValueOrDefault("status") is { } status ? await SetStatus(id, status, "customer.subscription.updated") : Error(400, "Missing required param: status."));

        return app;
    }

    /// <summary>
    /// Only a Bearer header is read, so a key sent as the Basic auth user name, which Stripe
    /// accepts, gets 401 here.
    /// </summary>
    private static string? Key(HttpRequest r)
        => r.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ", StringComparison.Ordinal) && h[7..].Trim() is { Length: > 0 } k ? k : null;

    private static string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}/";

    private static string NewId(string prefix) => prefix + "_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static async Task<Dictionary<string, string>> Form(HttpRequest r)
        => r.HasFormContentType ? (await r.ReadFormAsync()).ToDictionary(p => p.Key, p => p.Value.ToString()) : [];

    /// <summary>The flat entries under a bracketed prefix: "metadata[a]=1" gives {"a":"1"}.</summary>
    private static JsonObject Meta(Dictionary<string, string> f, string prefix)
    {
        var o = new JsonObject();
        foreach (var (k, v) in f.Where(p => p.Key.StartsWith(prefix + "[", StringComparison.Ordinal) && p.Key.EndsWith(']') && p.Key.IndexOf('[', prefix.Length + 1) < 0))
        {
            o[k[(prefix.Length + 1)..^1]] = v;
        }

        return o;
    }

    private static IResult Json(JsonObject o) => Results.Text(o.ToJsonString(), "application/json");

    private static IResult Error(int status, string message, string? code = null)
        => Results.Text(new JsonObject { ["error"] = new JsonObject { ["type"] = "invalid_request_error", ["code"] = code, ["message"] = message } }.ToJsonString(), "application/json", statusCode: status);

    private static IResult Missing(string id) => Error(404, $"No such object: '{id}'", "resource_missing");
}
