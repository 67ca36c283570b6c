/*
 * Serves the administration panel for users with elevated rights. It covers the status and revenue
 * summary, saving the Stripe keys, the Stripe catalog, webhook and reconcile actions, the
 * subscriber list with per-subscriber actions, and the recent payments and journal. Every endpoint
 * reaches billing state through the host's manager and reads its store through Store.Read
 * callbacks. The three Stripe actions go through Run, which turns the expected exceptions into an
 * AdminResult with Ok false instead of an error response. Messages come as Romanian and English
 * pairs through L.T.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cashier.Billing;
using Cashier.Licensing;
using Cashier.Localization;
using Cashier.Platform;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MediaBrowser.Controller.Library;

namespace Cashier.Api;

[ApiController]
[Route("Cashier")]
[Authorize(Policy = "RequiresElevation")]
public sealed class AdminController : ControllerBase
{
    /// <summary>
    /// Jellyfin user manager, used to list users and to read each one's policy for the disabled and
    /// administrator flags.
    /// </summary>
    private readonly IUserManager _users;

    public AdminController(IUserManager users)
    {
        _users = users;
    }

    /// <summary>
    /// Looked up on every call, so a request that arrives before the plugin has started throws
    /// InvalidOperationException. Inside Run, that exception becomes an Ok=false result.
    /// </summary>
    private static BillingManager Manager
        => CashierHost.Manager ?? throw new InvalidOperationException("Cashier nu a pornit.");

    /// <summary>Starea curentă pentru panoul de administrare.</summary>
    [HttpGet("Admin/Status")]
    public object GetAdminStatus([FromQuery] GetAdminStatus? request = null)
    {
        var m = Manager;
        var cfg = BillingManager.Settings;
        var s = Secrets.Current;
        // Both counts and the revenue come from a single read of the store.
        var (active, suspended, revenue) = m.Store.Read(d =>
        {
            // Active and Grace access both count as active, so subscribers in their grace period
            // are included. Exempt subscribers are never counted.
            var subscribers = d.Subscribers.Where(x => !x.Exempt && (x.Access == AccessDecision.Active || x.Access == AccessDecision.Grace)).ToList();
            long revenue = 0;
            // Revenue sums only those whose status is exactly "active".
            foreach (var x in subscribers.Where(x => x.Status == "active"))
            {
                var p = cfg.Plans.FirstOrDefault(p => p.Id == x.PlanId);
                // A yearly amount is spread over months with integer division: 12000 per year adds
                // 1000, and 100 per year adds 8. A plan id no longer in settings adds 0.
                revenue += p == null ? 0 : p.Interval == "year" ? p.Amount / 12 : p.Amount;
            }
            // Suspended is counted over all subscribers, not over the active list above, so the
            // two counts never overlap.
            return (subscribers.Count, d.Subscribers.Count(x => !x.Exempt && x.Access == AccessDecision.Suspended), revenue);
        });
        return new AdminStatus
        {
            Licensed = LicenseGate.AllowsFull,
            LicenseReason = LicenseGate.Reason,
            ServerId = m.ServerId,
            StripeKey = Secrets.Mask(s.StripeSecretKey),
            TestMode = s.StripeSecretKey.Contains("_test_", StringComparison.Ordinal),
            WebhookSecretSet = !string.IsNullOrEmpty(s.StripeWebhookSecret),
            WebhookEndpointId = cfg.StripeWebhookEndpointId,
            WebhookUrl = string.IsNullOrEmpty(m.PublicBase) ? string.Empty : m.PublicBase + "/Cashier/Stripe/Webhook",
            AccountId = cfg.StripeAccountId,
            ProductId = cfg.StripeProductId,
            PortalConfigurationId = cfg.StripePortalConfigurationId,
            LastWebhookAt = m.Store.Read(d => d.LastWebhookAt),
            LastReconcileAt = m.Store.Read(d => d.LastReconcileAt),
            LastReconcileError = m.Store.Read(d => d.LastReconcileError),
            Registration = m.Registration.State,
            Closed = m.ClosedReason(),
            Active = active,
            Suspended = suspended,
            MonthlyRevenue = revenue
        };
    }

    /// <summary>Salvează cheile (null la una o păstrează) și verifică prefixul cheii secrete.</summary>
    [HttpPost("Admin/Secrets")]
    public object PostSaveSecrets([FromBody] SaveSecrets? request = null)
    {
        // A missing body changes nothing. The stored key is still checked and reported below.
        request ??= new SaveSecrets();

        Secrets.Update(x =>
        {
            // Null keeps the current value. An empty string is stored as given, except for
            // StripeApiBase, where an empty string clears the value to null.
            if (request.StripeSecretKey != null) x.StripeSecretKey = request.StripeSecretKey;
            if (request.StripeWebhookSecret != null) x.StripeWebhookSecret = request.StripeWebhookSecret;
            if (request.StripeApiBase != null) x.StripeApiBase = request.StripeApiBase.Length == 0 ? null : request.StripeApiBase;
        });
        // The check runs on the stored key after the update, so a key saved earlier is checked
        // even when this request omits it. An empty key passes. A key with the wrong prefix, such
        // as pk_, has already been stored by the update above; only the result reports it.
        var key = Secrets.Current.StripeSecretKey;
        if (key.Length > 0 && !key.StartsWith("sk_", StringComparison.Ordinal) && !key.StartsWith("rk_", StringComparison.Ordinal))
        {
            return new AdminResult { Ok = false, Message = L.T("Cheia trebuie să înceapă cu sk_ sau rk_ (cheia secretă, nu cea publică pk_).", "The key must start with sk_ or rk_ (the secret key, not the publishable pk_ key).") };
        }
        return new AdminResult { Ok = true, Message = L.T("Salvat.", "Saved.") };
    }

    /// <summary>Sincronizează produsul, prețurile și portalul în contul Stripe.</summary>
    [HttpPost("Admin/Sync")]
    public Task<object> PostSyncCatalog([FromBody] SyncCatalog? request = null)
        => Run(async ct => await Manager.SyncCatalogAsync(ct).ConfigureAwait(false));

    /// <summary>Configurează webhook-ul Stripe către acest server.</summary>
    [HttpPost("Admin/Webhook")]
    public Task<object> PostConfigureWebhook([FromBody] ConfigureWebhook? request = null)
        => Run(async ct => L.T("Webhook creat: ", "Webhook created: ") + await Manager.ConfigureWebhookAsync(ct).ConfigureAwait(false));

    /// <summary>Trage istoricul recent din Stripe (plăți ratate pe drum).</summary>
    [HttpPost("Admin/Reconcile")]
    public Task<object> PostReconcile([FromBody] Reconcile? request = null)
        => Run(async ct =>
        {
            LicenseGate.Require();
            // Full reconcile runs only when Full is explicitly true. A null body or a null Full
            // runs the non-full one.
            return await Manager.ReconcileAsync(request?.Full == true, ct).ConfigureAwait(false);
        });

    /// <summary>
    /// Runs one action with the request's abort token and returns its string as the Message of an
    /// Ok result. StripeException and the three listed exception types become Ok=false results. Any
    /// other exception propagates.
    /// </summary>
    private async Task<object> Run(Func<CancellationToken, Task<string>> action)
    {
        try
        {
            return new AdminResult { Ok = true, Message = await action(HttpContext.RequestAborted).ConfigureAwait(false) };
        }
        catch (Cashier.Stripe.StripeException ex)
        {
            // The prefix tells the admin that the refusal came from Stripe and not from local
            // validation.
            return new AdminResult { Ok = false, Message = "Stripe: " + ex.Message };
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Net.Http.HttpRequestException or ArgumentException)
        {
            return new AdminResult { Ok = false, Message = ex.Message };
        }
    }

    /// <summary>Lista de clienți și ce se mai poate face cu ei.</summary>
    [HttpGet("Admin/Subscribers")]
    public object GetSubscribers([FromQuery] GetSubscribers? request = null)
    {
        var m = Manager;
        var all = m.Store.Read(d => d.Subscribers.ToList());
        // Case-insensitive set of ids already on file, so the Others list below offers only users
        // who are not yet subscribers.
        var known = new HashSet<string>(all.Select(x => x.UserId), StringComparer.OrdinalIgnoreCase);
        var view = new SubscribersView();

        foreach (var x in all.OrderBy(x => x.Username, StringComparer.OrdinalIgnoreCase))
        {
            // A subscriber whose Jellyfin account is gone gets UserMissing true and Disabled
            // false.
            var user = m.Policy.Find(x.UserId);
            var plan = BillingManager.Settings.Plans.FirstOrDefault(p => p.Id == x.PlanId);

            view.Subscribers.Add(new SubscriberView
            {
                Data = x,
                UserMissing = user == null,
                Disabled = user != null && _users.GetUserPolicy(user).IsDisabled,
                PlanLabel = plan == null ? null : $"{plan.Devices} × {(plan.Interval == "year" ? L.T("anual", "yearly") : L.T("lunar", "monthly"))} · {BillingManager.Money(plan.Amount, BillingManager.Settings.Currency)}"
            });
        }

        foreach (var u in _users.GetUsers().OrderBy(u => u.Name, StringComparer.OrdinalIgnoreCase))
        {
            // The "N" format is 32 hex digits without hyphens, the same form Identify produces in
            // the public controller.
            var id = u.Id.ToString("N");
            // Administrators are never offered as candidates.
            if (known.Contains(id) || _users.GetUserPolicy(u).IsAdministrator) continue;
            view.Others.Add(new UserChoice { Id = id, Name = u.Username });
        }
        return view;
    }

    /// <summary>Acțiunile din panoul de administrare pentru un abonat.</summary>
    [HttpPost("Admin/Subscriber")]
    public async Task<object> PostSubscriberAction([FromBody] SubscriberAction? request = null)
    {
        request ??= new SubscriberAction();

        var m = Manager;
        string? url = null;
        string? error;
        // Manage/unmanage and resume/suspend pass the license gate first. The exempt, link and
        // email actions do not.
        switch (request.Action)
        {
            case "manage":
            case "unmanage":
                LicenseGate.Require();
                error = m.SetManaged(request.UserId, request.Action == "manage");
                break;
            case "exempt":
            case "unexempt":
                error = m.SetFlag(request.UserId, "exempt", request.Action == "exempt");
                break;
            case "resume":
            case "suspend":
                LicenseGate.Require();
                error = m.SetFlag(request.UserId, "suspend", request.Action == "suspend");
                break;
            case "link":
                error = string.IsNullOrEmpty(m.PublicBase) ? L.T("Setează mai întâi adresa publică.", "Set the public address first.") : null;
                // The link is valid for seven days. Url is set only on this branch.
                url = error == null ? m.PageUrl(m.IssueLink(request.UserId, TimeSpan.FromDays(7)), null) : null;
                break;
            case "email":
                // E-mails the pay link with suspended set to false, and reports not_found when the
                // user has no subscriber row.
                var sub = m.Store.Read(d => SubscriptionStore.Find(d, request.UserId));
                if (sub == null)
                {
                    error = "not_found";
                }
                else
                {
                    var sent = await m.EmailPayLinkAsync(sub, suspended: false).ConfigureAwait(false);
                    error = sent ? null : L.T("E-mailul nu a plecat (adresă lipsă sau SMTP neconfigurat în Înregistrare).", "The e-mail was not sent (no address, or SMTP not configured in Registration).");
                }
                break;
            default:
                error = "unknown_action";
                break;
        }
        // Ok holds exactly when no error was set. On success the message is "Done".
        return new AdminResult { Ok = error == null, Message = error ?? L.T("Gata.", "Done."), Url = url };
    }

    /// <summary>Ultimele incasări.</summary>
    [HttpGet("Admin/Payments")]
    public object GetPayments([FromQuery] GetPayments? request = null)
    {
        // Reversed so the last stored entries come first, then capped at 500. The journal below is
        // served the same way.
        return Manager.Store.Read(d => d.Payments.AsEnumerable().Reverse().Take(500).ToList());
    }

    /// <summary>Jurnalul de schimbări.</summary>
    [HttpGet("Admin/Journal")]
    public object GetJournal([FromQuery] GetJournal? request = null)
    {
        return Manager.Store.Read(d => d.Journal.AsEnumerable().Reverse().Take(500).ToList());
    }
}
