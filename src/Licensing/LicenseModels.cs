/*
 * Defines the request and response shapes for an HTTP licensing API under the "Cashier" route,
 * along with the controller that serves it. Each action forwards to the shared licensing client
 * taken from LicenseGate. Trial and checkout return a LicenseFlowResult built from the client's
 * JSON reply. Every other action returns a LicenseStatusDto snapshot of the client's state, tagged
 * with a string naming the action's outcome. Product names are normalized to a "jf-" prefix before
 * they reach the client. If LicenseGate has no client yet, every action throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cashier.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Controller.Library;

#pragma warning disable CA1708
#pragma warning disable CA1056

namespace Cashier.Licensing;

/// <summary>
/// Carries no fields; the status action only replaces a null instance and ignores it otherwise.
/// </summary>
public sealed class GetLicenseStatus { }

/// <summary>
/// Trial body; the controller trims Email and normalizes PlanProduct, so the default "jf-bundle"
/// passes unchanged and "bundle" becomes "jf-bundle".
/// </summary>
public sealed class PostLicenseTrial
{
    public string Email { get; set; } = string.Empty;

    public string Plan { get; set; } = "monthly";

    public string PlanProduct { get; set; } = "jf-bundle";

    public string Locale { get; set; } = "en";
}

/// <summary>
/// Checkout body; Product is normalized the same way, and the controller adds the license key
/// currently stored in the client state.
/// </summary>
public sealed class PostLicenseCheckout
{
    public string Email { get; set; } = string.Empty;

    public string Kind { get; set; } = "monthly";

    public string Product { get; set; } = "jf-cashier";

    public string Locale { get; set; } = "en";
}

/// <summary>
/// The key is passed to ActivateAsync exactly as received, without trimming.
/// </summary>
public sealed class PostLicenseActivate
{
    public string Key { get; set; } = string.Empty;
}

/// <summary>
/// This and the following empty bodies only exist for binding; their actions take no input.
/// </summary>
public sealed class PostLicenseCheck { }

public sealed class PostLicenseDeactivate { }

public sealed class PostLicenseClaim { }

public sealed class PostLicenseRollback { }

public sealed class PostLicenseUpdate { }

public sealed class PostLicenseForget { }

/// <summary>
/// Built by Flow from the client's JSON reply; Errors stays null rather than empty when the reply
/// lists no field errors.
/// </summary>
public sealed class LicenseFlowResult
{
    public string Status { get; set; } = string.Empty;

    public string? CheckoutUrl { get; set; }

    public string? Message { get; set; }

    public Dictionary<string, string[]>? Errors { get; set; }
}

/// <summary>
/// Snapshot produced by the controller's Status method. Most fields are copied from the client
/// state, while KeyMasked, ClaimPending, UpdateAvailable, RollbackAllowed and ActionError are
/// derived there.
/// </summary>
public sealed class LicenseStatusDto
{
    public string Mode { get; set; } = string.Empty;

    public bool AllowsFull { get; set; }

    public string Reason { get; set; } = string.Empty;

    public string? Cause { get; set; }

    /// <summary>
    /// Example: a 16-character key "ABCDEFGHIJKLMNOP" is shown as "ABCDEFGHI…LMNOP", the first nine
    /// and last five characters.
    /// </summary>
    public string? KeyMasked { get; set; }

    public string? Kind { get; set; }

    public string? Status { get; set; }

    public string Product { get; set; } = "jf-cashier";

    /// <summary>
    /// Status never assigns this, so it always reports the running plugin's
    /// LicenseConfig.PluginVersion.
    /// </summary>
    public string PluginVersion { get; set; } = LicenseConfig.PluginVersion;

    public string ServerId { get; set; } = string.Empty;

    public string[] Products { get; set; } = Array.Empty<string>();

    public DateTimeOffset? ExpiresAt { get; set; }

    public DateTimeOffset? GraceUntil { get; set; }

    public DateTimeOffset? UpdatesUntil { get; set; }

    public DateTimeOffset? LastCheckAt { get; set; }

    public DateTimeOffset? LastCheckOkAt { get; set; }

    public string? LastError { get; set; }

    public string AccountUrl { get; set; } = "https://licensing.example/account";

    public string PricingUrl { get; set; } = "https://licensing.example/pricing";

    public string? CheckoutUrl { get; set; }

    /// <summary>
    /// True when the state holds a non-empty claim token.
    /// </summary>
    public bool ClaimPending { get; set; }

    /// <summary>Versiunea cea mai noua pentru produsul vostru, asa cum spune serviciul.</summary>
    public string? LatestVersion { get; set; }

    /// <summary>LatestVersion e mai nou decat PluginVersion — adica serverul chiar are de ce sa se actualizeze.</summary>
    public bool UpdateAvailable { get; set; }

    /// <summary>Licenta permite descarcarea ultimei versiuni, nu doar pentru asta.</summary>
    public bool LatestDownloadAllowed { get; set; }

    public string? LockedRunning { get; set; }

    public string? RollbackVersion { get; set; }

    public bool RollbackAllowed { get; set; }

    public string? LatestReason { get; set; }

    public string? ActionError { get; set; }

    /// <summary>
    /// Null when LicenseEntryPoint.Instance is null.
    /// </summary>
    public bool? AutoUpdate { get; set; }

    public string? UpgradeUrl { get; set; }

    /// <summary>
    /// Echoes the string handed to Status. It is null for a plain read, "forgotten" after Forget,
    /// and otherwise whatever the client call returned.
    /// </summary>
    public string? LastAction { get; set; }

    public bool AutoSendLogs { get; set; }

    public DateTimeOffset? LastLogUploadAt { get; set; }
}

/// <summary>
/// All routes resolve under "Cashier/License/..." and require the "RequiresElevation" authorization
/// policy.
/// </summary>
[ApiController]
[Route("Cashier")]
[Authorize(Policy = "RequiresElevation")]
public sealed class LicenseController : ControllerBase
{
    /// <summary>
    /// Resolved from LicenseGate on every access. It throws InvalidOperationException with a
    /// message localized through L.T while the gate holds no client, so no action reaches the
    /// client before licensing starts.
    /// </summary>
    private static LicenseClient Client
        => LicenseGate.Client
           ?? throw new InvalidOperationException(L.T("Licențierea nu a pornit încă.", "Licensing has not started yet."));

    [HttpGet("License/Status")]
    public object GetLicenseStatus([FromQuery] GetLicenseStatus request)
    {
        request ??= new();

        return Status(null);
    }

    [HttpPost("License/Trial")]
    public async Task<object> PostLicenseTrial([FromBody] PostLicenseTrial request)
    {
        // A null body is replaced by a default instance, giving an empty email, plan "monthly",
        // product "jf-bundle" and locale "en".
        request ??= new();

        // CancellationToken.None keeps the client call running even if the HTTP request is
        // aborted.
        return Flow(await Client.StartTrialAsync(
            request.Email.Trim(), request.Plan, JellyfinProduct(request.PlanProduct), request.Locale, CancellationToken.None).ConfigureAwait(false));
    }

    [HttpPost("License/Checkout")]
    public async Task<object> PostLicenseCheckout([FromBody] PostLicenseCheckout request)
    {
        request ??= new();

        // Client is resolved twice here, once for the call and once to read the stored license
        // key.
        return Flow(await Client.StartCheckoutAsync(
            request.Email.Trim(), request.Kind, JellyfinProduct(request.Product), Client.State.LicenseKey, request.Locale, CancellationToken.None).ConfigureAwait(false));
    }

    [HttpPost("License/Activate")]
    public async Task<object> PostLicenseActivate([FromBody] PostLicenseActivate request)
    {
        request ??= new();

        // The returned string becomes LastAction; ActionError is filled only when that string is
        // "refused", "failed" or "none".
        return Status(await Client.ActivateAsync(request.Key, CancellationToken.None).ConfigureAwait(false));
    }

    [HttpPost("License/Check")]
    public async Task<object> PostLicenseCheck([FromBody] PostLicenseCheck request)
    {
        request ??= new();

        return Status(await Client.ManualCheckAsync(CancellationToken.None).ConfigureAwait(false));
    }

    [HttpPost("License/Deactivate")]
    public async Task<object> PostLicenseDeactivate([FromBody] PostLicenseDeactivate request)
    {
        request ??= new();

        return Status(await Client.DeactivateAsync(CancellationToken.None).ConfigureAwait(false));
    }

    [HttpPost("License/Claim")]
    public async Task<object> PostLicenseClaim([FromBody] PostLicenseClaim request)
    {
        request ??= new();

        return Status(await Client.ClaimAsync(CancellationToken.None).ConfigureAwait(false));
    }

    [HttpPost("License/Rollback")]
    public async Task<object> PostLicenseRollback([FromBody] PostLicenseRollback request)
    {
        request ??= new();

        return Status(await Client.RollbackAsync(CancellationToken.None).ConfigureAwait(false));
    }

    [HttpPost("License/Update")]
    public async Task<object> PostLicenseUpdate([FromBody] PostLicenseUpdate request)
    {
        request ??= new();

        return Status(await Client.UpdateAsync(CancellationToken.None).ConfigureAwait(false));
    }

    [HttpPost("License/Forget")]
    public object PostLicenseForget([FromBody] PostLicenseForget request)
    {
        request ??= new();

        // Forget runs synchronously. The status that follows shows the state it leaves behind, and
        // because "forgotten" is not an error outcome, ActionError stays null.
        Client.Forget();

        return Status("forgotten");
    }

    /// <summary>
    /// Flattens the reply's "errors" object into field → messages. For example,
    /// {"email":["bad","taken"],"plan":3} yields email → ["bad","taken"] and plan → ["3"]. Null
    /// array entries become empty strings.
    /// </summary>
    private static LicenseFlowResult Flow(System.Text.Json.Nodes.JsonObject r)
    {
        var errors = new Dictionary<string, string[]>();

        if (r["errors"] is System.Text.Json.Nodes.JsonObject e)
        {
            foreach (var kv in e)
            {
                errors[kv.Key] = kv.Value is System.Text.Json.Nodes.JsonArray arr
                    ? arr.Select(x => (string?)x ?? string.Empty).ToArray()
                    : new[] { kv.Value?.ToString() ?? string.Empty };
            }
        }

        return new LicenseFlowResult
        {
            Status = (string?)r["status"] ?? (((int?)r["http"]) == 201 ? "pending" : "error"),
            CheckoutUrl = (string?)r["checkout_url"],
            Message = (string?)r["message"],
            Errors = errors.Count > 0 ? errors : null,
        };
    }

    /// <summary>
    /// Reads Client and its State once into locals, so every field comes from the same client
    /// instance.
    /// </summary>
    private static LicenseStatusDto Status(string? lastAction)
    {
        var client = Client;

        var state = client.State;

        var key = state.LicenseKey;

        // Compares with System.Version, so "1.10.0" beats "1.9.2" numerically. A missing or
        // unparseable version on either side gives false, as does equality.
        var updateAvailable = !string.IsNullOrEmpty(state.LatestVersion)
            && System.Version.TryParse(state.LatestVersion, out var latest)
            && System.Version.TryParse(LicenseConfig.PluginVersion, out var running)
            && latest > running;

        // Status is the "status" string of the stored license object, or null when no license is
        // stored. RollbackAllowed is also true when the client is locked and a rollback URL is
        // stored.
        return new LicenseStatusDto
        {
            Mode = client.Mode.ToString(),

            AllowsFull = client.AllowsFull,

            Reason = LicenseGate.Reason,

            Cause = client.LimitedCause,

            ServerId = client.ServerId,

            KeyMasked = string.IsNullOrEmpty(key) ? null
                : key[..Math.Min(9, key.Length)] + "…" + key[^5..],

            Kind = state.Kind,

            Status = (string?)state.License?["status"],

            Products = state.Products,

            ExpiresAt = state.ExpiresAt,

            GraceUntil = state.GraceUntil,

            UpdatesUntil = state.UpdatesUntil,

            LastCheckAt = state.LastCheckAt,

            LastCheckOkAt = state.LastCheckOkAt,

            LastError = state.LastError,

            CheckoutUrl = state.CheckoutUrl,

            ClaimPending = !string.IsNullOrEmpty(state.ClaimToken),

            LatestVersion = state.LatestVersion,

            UpdateAvailable = updateAvailable,

            LatestDownloadAllowed = state.LatestDownloadAllowed,

            LockedRunning = state.LockedRunning,

            RollbackVersion = state.RollbackVersion,

            RollbackAllowed = state.RollbackAllowed || (client.IsLocked && state.RollbackUrl != null),

            LatestReason = state.LatestReason,

            ActionError = (lastAction == "refused" || lastAction == "failed" || lastAction == "none")
                ? client.ActionError : null,

            AutoUpdate = LicenseEntryPoint.Instance?.AutoUpdate,

            UpgradeUrl = state.UpgradeUrl,

            LastAction = lastAction,

            AutoSendLogs = state.AutoSendLogs,

            LastLogUploadAt = state.LastLogUploadAt,
        };
    }

    /// <summary>Aduce produsul la forma jf-*; implicit jf-cashier.</summary>
    private static string JellyfinProduct(string product)
    {
        // Blank or whitespace input becomes "jf-cashier"; other input is trimmed and lowercased.
        var value = string.IsNullOrWhiteSpace(product) ? "jf-cashier" : product.Trim().ToLowerInvariant();

        // The prefix is added only when missing: " Bundle " becomes "jf-bundle", while
        // "JF-Cashier" becomes "jf-cashier".
        return value.StartsWith("jf-", StringComparison.Ordinal) ? value : "jf-" + value;
    }
}
