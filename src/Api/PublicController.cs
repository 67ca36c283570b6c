using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Cashier.Billing;
using Cashier.Stripe;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Controller.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Cashier.Api;

/// <summary>
/// The payment site and its endpoints.
///
/// This controller is intentionally <b>anonymous</b>: the people who use it are
/// paying for access, so most simply aren't signed in. Everything that asks who
/// they are does so with their pay link, or else their own Jellyfin session.
///
/// The endpoints fall into four groups:
/// <list type="number">
///   <item>the page and its <b>static</b> assets, which carry nothing and are
///         safe to hand out;</item>
///   <item>read-only data (<c>Info</c>, <c>Qr</c>) and requests for a link;</item>
///   <item><c>Checkout</c> and <c>Portal</c>, which open sessions with Stripe; and</item>
///   <item>the <c>Webhook</c>, the only entry point that needs no pay link and no
///         session at all: Stripe posts to it carrying no Jellyfin credentials, so it
///         is answered only by way of the request's Stripe signature.</item>
/// </list>
/// </summary>
[ApiController]
[Route("Cashier")]
[AllowAnonymous]
public sealed partial class PublicController : ControllerBase
{
    /// <summary>
    /// A webhook is at most a few kilobytes. Anything past this is not Stripe, and
    /// reading it into memory would let a caller make the plugin allocate at will.
    /// </summary>
    private const int MaxWebhookBytes = 256 * 1024;

    /// <summary>
    /// The page's assets, by the only names a request may ask for — an allow-list,
    /// so the resource lookup can never be walked into another file.
    /// </summary>
    private static readonly Dictionary<string, string> Assets = new(StringComparer.Ordinal)
    {
        ["pay.css"] = "text/css; charset=utf-8",
        ["pay.js"]  = "text/javascript; charset=utf-8",
    };

    /// <summary>
    /// Per-caller request counts for <c>RequestLink</c>, with the start of each
    /// caller's hour-long window. A window older than an hour starts over at one.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (int Count, DateTimeOffset Window)> LinkRequests = new();

    private readonly IAuthorizationContext _authorization;
    private readonly ILogger _logger;

    public PublicController(IAuthorizationContext authorization, ILoggerFactory loggerFactory)
    {
        _authorization = authorization;
        _logger = loggerFactory.CreateLogger("Cashier");
    }

    /// <summary>
    /// Throws when accessed before the plugin's host has set up the manager.
    /// </summary>
    private static BillingManager Manager => CashierHost.Manager
        ?? throw new InvalidOperationException("Cashier nu a pornit.");

    /// <summary>
    /// Matches whole-line <c>//</c> comments, which are removed from scripts before
    /// serving. Anchoring at the line start leaves URL literals (<c>https://</c>) intact.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*//[^\n]*\n", RegexOptions.Multiline)]
    private static partial Regex CommentLines();

    /// <summary>
    /// The security headers the payment page is served with.
    ///
    /// <list type="bullet">
    ///   <item><description><c>script-src 'self'</c>: inline scripts will not run.</description></item>
    ///   <item><description><c>connect-src 'self'</c> because the site talks only to
    ///     its own endpoints.</description></item>
    ///   <item><description><c>frame-ancestors 'none'</c> and <c>X-Frame-Options</c>
    ///     keep the page out of other sites' frames.</description></item>
    /// </list>
    /// </summary>
    private void SecurityHeaders()
    {
        var h = Response.Headers;
        h["Content-Security-Policy"] =
            "default-src 'self'; script-src 'self'; connect-src 'self'; style-src 'self'; " +
            "img-src 'self' data:; base-uri 'none'; form-action 'self'; frame-ancestors 'none'";
        h["X-Frame-Options"] = "DENY";
        h["X-Content-Type-Options"] = "nosniff";
        h["Referrer-Policy"] = "no-referrer";
        h["Cache-Control"] = "no-store";
    }

    /// <summary>
    /// The payment site itself.
    /// </summary>
    /// <remarks>
    /// The shell needs no login; the pay link it is opened with is what identifies
    /// the subscriber to the endpoints it calls.
    /// </remarks>
    [HttpGet("Page")]
    public IActionResult GetPage() => Resource("pay.html", "text/html; charset=utf-8");

    /// <summary>
    /// Static assets the page pulls in. They ship in the same plugin assembly as this
    /// code, so they change exactly when the plugin does.
    /// </summary>
    [HttpGet("Assets/{name}")]
    public IActionResult GetAsset([FromRoute] string name)
    {
        if (!Assets.TryGetValue(name, out var type)) return NotFound();
        return Resource(name, type);
    }

    /// <summary>
    /// Serves one of the plugin's static pages (<c>pay.html</c> or an asset under
    /// <c>/Cashier/Assets/{name}</c>). Reads the embedded resource, applies the
    /// security headers, and <c>404</c>s if it's missing.
    /// </summary>
    private IActionResult Resource(string name, string contentType)
    {
        // The name is either the fixed page name or an allow-listed asset key, so only the two
        // assets and the page can be resolved.
        using var stream = typeof(PublicController).Assembly.GetManifestResourceStream("Cashier.Web." + name);
        if (stream is null) return NotFound();
        using var reader = new StreamReader(stream);
        var content = reader.ReadToEnd();
        // Only scripts are stripped; CSS and HTML are served as stored.
        if (name.EndsWith(".js", StringComparison.Ordinal))
        {
            content = CommentLines().Replace(content, string.Empty);
        }
        SecurityHeaders();
        return Content(content, contentType);
    }

    /// <summary>
    /// Everything the page needs to draw itself, and nothing of anyone else's
    /// account.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The pay link (or the caller's own session) establishes the user, and only
    /// that user's row is echoed back. A request with no valid link learns whether
    /// the plugin is <i>closed</i>, never whose account is in which state.
    /// </para>
    /// <para>
    /// <c>linkInvalid</c> is returned so the page can say the link no longer works.
    /// </para>
    /// </remarks>
    [HttpGet("Info")]
    public ActionResult<CashierInfo> GetInfo([FromQuery] string? t)
    {
        var manager = Manager;
        var settings = BillingManager.Settings;
        SecurityHeaders();

        var info = new CashierInfo
        {
            Closed = manager.ClosedReason(),
            ServiceName = manager.ServiceName,
            Currency = settings.Currency,
            TrialDays = Math.Max(0, settings.TrialDays),
        };

        // A plugin closed as unavailable offers no plans: a click on one could not
        // finish.
        if (info.Closed != "unavailable")
        {
            // Plans without a Stripe price cannot be checked out and are hidden. Monthly plans
            // sort before yearly ones, then by device count, so the page shows a stable order.
            info.Plans = settings.Plans
                .Where(p => p.Active && p.StripePriceId is not null)
                .OrderBy(p => p.Interval == "year" ? 1 : 0)
                .ThenBy(p => p.Devices)
                .Select(p => new PublicPlan
                {
                    Id = p.Id,
                    Interval = p.Interval,
                    Devices = p.Devices,
                    Amount = p.Amount,
                })
                .ToList();
        }

        var userId = Identify(t, out var invalid);
        info.LinkInvalid = invalid;
        if (userId is not null)
        {
            // A valid link for a user no longer known to the server leaves Account unset rather
            // than failing.
            var user = manager.Policy.Find(userId);
            if (user is not null)
            {
                var sub = manager.Store.Read(d => SubscriptionStore.Find(d, userId));
                // With no subscription row the account reads as status none and access exempt,
                // with zero devices.
                info.Account = new AccountView
                {
                    Username = user.Username,
                    Status = sub?.Status ?? SubscriptionStatus.None,
                    Access = sub?.Access ?? AccessDecision.Exempt,
                    PlanId = sub?.PlanId,
                    Devices = sub?.Devices ?? 0,
                    Interval = sub?.Interval,
                    CurrentPeriodEnd = sub?.CurrentPeriodEnd,
                    TrialEnd = sub?.TrialEnd,
                    CancelAtPeriodEnd = sub?.CancelAtPeriodEnd ?? false,
                    HasCustomer = sub?.CustomerId is not null,
                    TrialAvailable = settings.TrialDays > 0 && sub?.TrialUsed != true,
                    QuickConnectError = sub?.QuickConnectError,
                };
            }
        }

        return info;
    }

    /// <summary>
    /// Start payment: send the subscriber to Stripe's own hosted page.
    /// </summary>
    /// <remarks>
    /// The plugin never sees the card. The subscriber is taken from the pay link or
    /// the caller's session, never from the page's own say-so.
    /// </remarks>
    [HttpPost("Checkout")]
    public async Task<ActionResult<LinkResult>> Checkout([FromBody] StartCheckout request)
    {
        SecurityHeaders();

        var userId = Identify(request.T, out _);
        // No subject means no Stripe call at all; "link" tells the page to ask for a valid link.
        if (userId is null) return LinkResult.Fail("link");

        try
        {
            return await Manager
                .CheckoutAsync(userId, request.PlanId, Locale(request.Lang), HttpContext.RequestAborted, request.QuickConnectCode)
                .ConfigureAwait(false);
        }
        catch (StripeException ex)
        {
            // The Stripe message goes only to the log; the caller gets a generic "error".
            _logger.LogWarning("Cashier: Stripe a refuzat plata pentru {0}: {1}", userId, ex.Message);
            return LinkResult.Fail("error");
        }
    }

    /// <summary>
    /// Open the Stripe Customer Portal.
    /// </summary>
    [HttpPost("Portal")]
    public async Task<ActionResult<LinkResult>> Portal([FromBody] OpenPortal request)
    {
        SecurityHeaders();

        var userId = Identify(request.T, out _);
        if (userId is null) return LinkResult.Fail("link");

        try
        {
            return await Manager
                .PortalAsync(userId, Locale(request.Lang), HttpContext.RequestAborted)
                .ConfigureAwait(false);
        }
        catch (StripeException ex)
        {
            _logger.LogWarning("Cashier: portalul Stripe pentru {0} a eșuat: {1}", userId, ex.Message);
            return LinkResult.Fail("error");
        }
    }

    /// <summary>
    /// A subscriber who cannot reach their pay link asks for a fresh one to be
    /// e-mailed, naming their Jellyfin username or the e-mail the plugin holds for them.
    ///
    /// The answer is the same whether or not a match was found, so the endpoint
    /// reveals nothing about who is on file. Each caller address may ask at most
    /// five times an hour.
    /// </summary>
    /// <remarks>
    /// POST, like Checkout: this one sends mail.
    /// </remarks>
    [HttpPost("RequestLink")]
    public async Task<ActionResult<LinkResult>> RequestLink([FromBody] RequestPayLink request)
    {
        SecurityHeaders();

        var ok = new LinkResult();

        // Count this request against the caller's hourly window.
        var caller = HttpContext.GetNormalizedRemoteIP()?.ToString() ?? "?";
        var now = DateTimeOffset.UtcNow;
        // AddOrUpdate may run the update delegate more than once under contention, so the count is
        // approximate; the limit still holds to within a request or two. Example: a window started
        // at 10:00 with count 5 sees a sixth call at 10:40 and refuses it, while a call at 11:01
        // resets to (1, 11:01).
        var meter = LinkRequests.AddOrUpdate(caller,
            _ => (1, now),
            (_, m) => now - m.Window > TimeSpan.FromHours(1) ? (1, now) : (m.Count + 1, m.Window));
        var login = request.Login?.Trim() ?? "";
        // Refusals return the same empty success as a real send, so a caller cannot tell
        // throttling, a malformed login or an unknown name apart from a delivered mail. Counting
        // happens before validation, so bad requests use up the allowance too.
        if (meter.Count > 5 || login.Length is < 2 or > 200)
            return ok;
        if (Manager.ClosedReason() == "unavailable")
            return ok;

        // Exempt subscribers are skipped, so no pay link is ever mailed to an account that does
        // not pay; the first match by username or e-mail wins.
        var sub = Manager.Store.Read(d => d.Subscribers.FirstOrDefault(s =>
            !s.Exempt && (
                string.Equals(s.Username, login, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s.Email, login, StringComparison.OrdinalIgnoreCase))));
        if (sub is not null)
            await Manager.EmailPayLinkAsync(sub).ConfigureAwait(false);
        return ok;
    }

    /// <summary>
    /// The payment link behind this site, drawn as a QR code.
    /// </summary>
    /// <remarks>
    /// Anonymous, so a caller that does not hold a valid link gets no QR.
    /// </remarks>
    [HttpGet("Qr")]
    public IActionResult GetQr([FromQuery] string? t)
    {
        // Unlike Identify, only the link counts here, never a session, so the QR always encodes
        // the token the caller already holds.
        var userId = PayLinks.Verify(Secrets.Current.LinkSecret, t, DateTimeOffset.UtcNow);
        if (userId is null) return NotFound();

        Response.Headers["Cache-Control"] = "no-store";
        // t is non-null here because Verify returned a user for it.
        return Content(QrCode.Encode(Manager.PageUrl(t!)).ToSvg(), "image/svg+xml; charset=utf-8");
    }

    /// <summary>
    /// Stripe's webhook. The only entry point reachable without a pay link or a
    /// Jellyfin login.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The body is read raw, not bound: the signature is an HMAC over the exact bytes
    /// received, and re-serialising a parsed body would change them.
    /// </para>
    /// <para>
    /// A 200 is returned only when the manager reports the event handled; anything
    /// else is a 400, which Stripe retries.
    /// </para>
    /// </remarks>
    [HttpPost("Stripe/Webhook")]
    public async Task<IActionResult> Webhook()
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        // The size check runs after each chunk is appended, so at most one extra 16 KiB chunk past
        // the limit is ever buffered before the 413.
        while ((read = await Request.Body.ReadAsync(chunk, HttpContext.RequestAborted).ConfigureAwait(false)) > 0)
        {
            buffer.Write(chunk, 0, read);
            if (buffer.Length > MaxWebhookBytes) return StatusCode(StatusCodes.Status413PayloadTooLarge);
        }

        var signature = Request.Headers["Stripe-Signature"].ToString();
        // The exact received bytes are handed on; a false result, including a bad or missing
        // signature, becomes a 400.
        return await Manager.HandleWebhookAsync(buffer.ToArray(), signature, HttpContext.RequestAborted).ConfigureAwait(false)
            ? Content("ok", "text/plain")
            : BadRequest();
    }

    /// <summary>
    /// Who is this request about? The pay link when one is offered, otherwise the
    /// caller's own Jellyfin session.
    ///
    /// A <i>bad</i> link is reported through <paramref name="invalid"/> so the page
    /// can say the link no longer works.
    /// </summary>
    private string? Identify(string? token, out bool invalid)
    {
        invalid = false;

        if (!string.IsNullOrEmpty(token))
        {
            // A link that fails verification still falls through to the session below, so a
            // signed-in user with a stale link is served as themselves while the page is told the
            // link is invalid.
            var viaLink = PayLinks.Verify(Secrets.Current.LinkSecret, token, DateTimeOffset.UtcNow);
            invalid = viaLink is null;
            if (viaLink is not null) return viaLink;
        }

        try
        {
            // Blocking on the async call keeps Identify synchronous for GetInfo; a user id is
            // formatted with "N", 32 hex digits without dashes, which is the form
            // SubscriptionStore and Policy are looked up by here.
            return _authorization.GetAuthorizationInfo(HttpContext).GetAwaiter().GetResult()?.User?.Id
                .ToString("N");
        }
        catch (Exception)
        {
            // A caller presenting no usable Jellyfin session is an anonymous one,
            // which is the normal case for the pay link — not an error.
            return null;
        }
    }

    /// <summary>
    /// Maps the page's language to the locale sent to Stripe: <c>ro</c>, <c>en</c>,
    /// or <c>auto</c> for anything else.
    /// </summary>
    private static string Locale(string? lang)
        => lang switch
        {
            _ when lang is not null && lang.StartsWith("ro", StringComparison.OrdinalIgnoreCase) => "ro",
            _ when lang is not null && lang.StartsWith("en", StringComparison.OrdinalIgnoreCase) => "en",
            _ => "auto",
        };
}
