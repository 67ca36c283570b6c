using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using static Cashier.Localization.L;

namespace Cashier.Licensing;

/// <summary>
/// Talks to the licence service for this server and keeps the answers in <see cref="LicenseState"/>,
/// saved in the plugin's data folder after every change. Each action posts JSON to
/// <c>ApiBase + "v1/&lt;action&gt;"</c> and ends in one word: the action's own, or "refused",
/// "failed" or "none".
/// </summary>
public sealed class LicenseClient
{
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    // camelCase, case-insensitive: the service names its fields as LicenseState's properties.
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private readonly string _dataFolder;
    private readonly string _pluginsFolder;
    private readonly string _hwHash;
    private readonly HttpClient _http;

    public LicenseClient(string dataFolder, string serverId, string pluginsFolder, HttpClient? http = null)
    {
        _dataFolder = dataFolder;
        _pluginsFolder = pluginsFolder;
        _http = http ?? SharedHttp;
        ServerId = serverId;
        _hwHash = HardwareHash();
        State = LicenseState.Load(dataFolder);
    }

    public LicenseState State { get; private set; }

    public string ServerId { get; }

    public LicenseMode Mode => State.Mode(ServerId, _hwHash);

    public bool AllowsFull => Mode is LicenseMode.Trial or LicenseMode.Active or LicenseMode.PastDue;

    public bool IsLocked => Mode == LicenseMode.Locked;

    public string? LimitedCause => State.LimitedCause(ServerId, _hwHash);

    /// <summary>The message of the last action that was refused, failed or had nothing to do.</summary>
    public string? ActionError { get; private set; }

    /// <summary>An allowed download of a version newer than the one running is known.</summary>
    internal bool UpdateAllowed
        => State.LatestDownloadAllowed
           && Version.TryParse(State.LatestVersion, out Version? latest)
           && Version.TryParse(LicenseConfig.PluginVersion, out Version? running)
           && latest > running;

    public Task<JsonObject> StartTrialAsync(string email, string plan, string product, string locale, CancellationToken ct)
        => FlowAsync("trial", ct, ("email", email), ("plan", plan), ("product", product), ("locale", locale));

    public Task<JsonObject> StartCheckoutAsync(string email, string kind, string product, string? licenseKey, string locale, CancellationToken ct)
        => FlowAsync("checkout", ct, ("email", email), ("kind", kind), ("product", product), ("licenseKey", licenseKey), ("locale", locale));

    public async Task<string> ActivateAsync(string key, CancellationToken ct)
    {
        key = key.Trim();
        string result = await ActAsync("activate", "activated", ct, ("licenseKey", key)).ConfigureAwait(false);

        if (result == "activated")
        {
            State.LicenseKey = key;
            Save();
        }

        return result;
    }

    public Task<string> ManualCheckAsync(CancellationToken ct)
        => string.IsNullOrEmpty(State.LicenseKey)
            ? Task.FromResult(Nothing(T("Nu există nicio cheie de verificat.", "There is no key to check.")))
            : ActAsync("check", "checked", ct, ("licenseKey", State.LicenseKey), ("activationId", State.ActivationId), ("sessionSecret", State.SessionSecret));

    public async Task<string> DeactivateAsync(CancellationToken ct)
    {
        if (string.IsNullOrEmpty(State.LicenseKey))
        {
            return Nothing(T("Nu există nicio cheie de dezactivat.", "There is no key to deactivate."));
        }

        string result = await ActAsync("deactivate", "deactivated", ct,
            ("licenseKey", State.LicenseKey), ("activationId", State.ActivationId), ("sessionSecret", State.SessionSecret)).ConfigureAwait(false);

        if (result == "deactivated")
        {
            // The licence is released from this server: nothing of it stays here.
            DropLicense();
            Save();
        }

        return result;
    }

    public async Task<string> ClaimAsync(CancellationToken ct)
    {
        if (string.IsNullOrEmpty(State.ClaimToken))
        {
            return Nothing(T("Nu există nicio plată în așteptare.", "There is no pending payment to claim."));
        }

        string result = await ActAsync("claim", "claimed", ct, ("claimToken", State.ClaimToken)).ConfigureAwait(false);

        if (result == "claimed")
        {
            State.ClaimToken = null;
            State.ClaimExpiresAt = null;
            State.CheckoutUrl = null;
            Save();
        }

        return result;
    }

    public Task<string> UpdateAsync(CancellationToken ct)
        => UpdateAllowed
            ? InstallAsync(State.LatestDownloadUrl, State.LatestVersion, State.LatestSha256, State.LatestSize, "updated", ct)
            : Task.FromResult(Nothing(T("Nu există o versiune mai nouă pe care licența s-o permită.", "There is no newer version the license allows.")));

    public Task<string> RollbackAsync(CancellationToken ct)
        => State.RollbackAllowed || (IsLocked && State.RollbackUrl != null)
            ? InstallAsync(State.RollbackUrl, State.RollbackVersion, State.RollbackSha256, State.RollbackSize, "rolled_back", ct)
            : Task.FromResult(Nothing(T("Licența nu permite revenirea la o versiune anterioară.", "The license does not allow a rollback.")));

    /// <summary>Drops key, licence and claim; the log consent stays.</summary>
    public void Forget()
    {
        DropLicense();
        State.ClaimToken = null;
        State.ClaimExpiresAt = null;
        State.CheckoutUrl = null;
        Save();
    }

    private void DropLicense()
    {
        State.LicenseKey = null;
        State.LicenseJson = null;
        State.Signature = null;
        State.ActivationId = null;
        State.SessionSecret = null;
    }

    public void SetAutoSendLogs(bool enabled)
    {
        State.AutoSendLogs = enabled;
        Save();
    }

    internal void Save() => State.Save(_dataFolder);

    internal static bool Succeeded(JsonObject answer) => (int?)answer["http"] is >= 200 and < 300;

    /// <summary>
    /// Posts one action with the fields every call carries and its own; the answer comes back with
    /// its HTTP status as "http". Null when the service can't be reached (ActionError says why).
    /// </summary>
    internal async Task<JsonObject?> PostAsync(string action, CancellationToken ct, params (string Key, JsonNode? Value)[] fields)
    {
        JsonObject body = new()
        {
            ["serverId"] = ServerId,
            ["hwHash"] = _hwHash,
            ["product"] = "jf-cashier",
            ["version"] = LicenseConfig.PluginVersion,
        };

        // An action's own field wins, e.g. the product a trial is for.
        foreach ((string key, JsonNode? value) in fields)
        {
            body[key] = value;
        }

        try
        {
            using HttpRequestMessage request = new(HttpMethod.Post, new Uri(new Uri(LicenseConfig.ApiBase), "v1/" + action))
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
            };
            request.Headers.UserAgent.ParseAdd(LicenseConfig.UserAgent);

            using HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            JsonObject answer;
            try
            {
                answer = JsonNode.Parse(text) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
                answer = new JsonObject();
            }

            answer["http"] = (int)response.StatusCode;
            return answer;
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            ActionError = T("Serviciul de licențe nu poate fi contactat: ", "The license service cannot be reached: ") + ex.Message;
            return null;
        }
    }

    private async Task<JsonObject> FlowAsync(string action, CancellationToken ct, params (string Key, JsonNode? Value)[] fields)
    {
        JsonObject? answer = await PostAsync(action, ct, fields).ConfigureAwait(false);

        if (answer is null)
        {
            return new JsonObject { ["status"] = "error", ["message"] = ActionError };
        }

        // A claim token means a payment or confirmation is under way: Mode turns Pending.
        if ((string?)answer["claim_token"] is { Length: > 0 } token)
        {
            State.ClaimToken = token;
            State.ClaimExpiresAt = LicenseState.ParseDate((string?)answer["claim_expires_at"]);
            State.CheckoutUrl = (string?)answer["checkout_url"];
            Save();
        }

        return answer;
    }

    /// <summary>
    /// Runs a check-like action: stamps LastCheckAt, stores what the service answered, and turns
    /// the answer into <paramref name="done"/>, "refused", "failed" or, while the service still
    /// says "pending", "none".
    /// </summary>
    private async Task<string> ActAsync(string action, string done, CancellationToken ct, params (string Key, JsonNode? Value)[] fields)
    {
        JsonObject? answer = await PostAsync(action, ct, fields).ConfigureAwait(false);
        string result;

        if (answer is null)
        {
            State.LastError = ActionError;
            result = "failed";
        }
        else
        {
            Apply(answer);

            if (!Succeeded(answer))
            {
                ActionError = (string?)answer["message"] ?? T("Serviciul de licențe a refuzat cererea.", "The license service refused the request.");
                result = "refused";
            }
            else if ((string?)answer["status"] == "pending")
            {
                ActionError = (string?)answer["message"] ?? T("Plata nu este încă finalizată.", "The payment is not complete yet.");
                result = "none";
            }
            else
            {
                State.LastCheckOkAt = DateTimeOffset.UtcNow;
                State.LastError = null;
                ActionError = null;
                result = done;
            }
        }

        State.LastCheckAt = DateTimeOffset.UtcNow;
        Save();
        return result;
    }

    /// <summary>
    /// Copies the answer's fields named as LicenseState's properties, the licence object into
    /// LicenseJson and the answer's status into LastStatus. An answer of the wrong shape changes nothing.
    /// </summary>
    private void Apply(JsonObject answer)
    {
        JsonObject merged = JsonSerializer.SerializeToNode(State, Web)!.AsObject();

        foreach ((string key, JsonNode? value) in answer)
        {
            if (merged.ContainsKey(key))
            {
                merged[key] = value?.DeepClone();
            }
        }

        if (answer["license"] is JsonObject license)
        {
            merged["licenseJson"] = license.ToJsonString();
        }

        if (answer["status"] is JsonValue status)
        {
            merged["lastStatus"] = status.DeepClone();
        }

        try
        {
            State = merged.Deserialize<LicenseState>(Web) ?? State;
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// Downloads a plugin zip, checks its size and SHA-256 against the state's and unpacks it as a
    /// new <c>Cashier_&lt;version&gt;</c> folder in Jellyfin's plugins folder, loaded at the next start.
    /// </summary>
    private async Task<string> InstallAsync(string? url, string? version, string? sha256, long? size, string done, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(url) || !Version.TryParse(version, out _))
        {
            return Nothing(T("Serviciul nu a indicat un pachet de instalat.", "The service named no package to install."));
        }

        byte[] zip;
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, new Uri(new Uri(LicenseConfig.ApiBase), url));
            request.Headers.UserAgent.ParseAdd(LicenseConfig.UserAgent);
            using HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            zip = await response.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return Failed(T("Descărcarea pachetului a eșuat: ", "The package download failed: ") + ex.Message);
        }

        if ((size is { } expected && zip.Length != expected)
            || !string.Equals(Convert.ToHexString(SHA256.HashData(zip)), sha256, StringComparison.OrdinalIgnoreCase))
        {
            return Failed(T("Pachetul descărcat nu corespunde (mărime sau SHA-256).", "The downloaded package does not match (size or SHA-256)."));
        }

        try
        {
            using MemoryStream stream = new(zip);
            ZipFile.ExtractToDirectory(stream, Path.Combine(_pluginsFolder, "Cashier_" + version), overwriteFiles: true);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return Failed(T("Pachetul nu a putut fi despachetat: ", "The package could not be unpacked: ") + ex.Message);
        }

        ActionError = null;
        return done;
    }

    private string Nothing(string message)
    {
        ActionError = message;
        return "none";
    }

    private string Failed(string message)
    {
        ActionError = message;
        return "failed";
    }

    /// <summary>SHA-256 hex of this machine's id: /etc/machine-id where there is one, else the machine name.</summary>
    private static string HardwareHash()
    {
        string id = Environment.MachineName;

        try
        {
            if (File.Exists("/etc/machine-id") && File.ReadAllText("/etc/machine-id").Trim() is { Length: > 0 } machineId)
            {
                id = machineId;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant();
    }
}
