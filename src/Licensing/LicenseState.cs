using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Cashier.Licensing;

/// <summary>
/// Starea licenței, salvată local în <c>license/license.json</c> din folderul de date primit, trecută prin <see cref="Protect"/>.
/// </summary>
public sealed class LicenseState
{
    public string? LicenseKey { get; set; }
    public long? ActivationId { get; set; }
    public string? SessionSecret { get; set; }
    public string? LicenseJson { get; set; }
    public string? Signature { get; set; }
    public DateTimeOffset? LastCheckAt { get; set; }
    public DateTimeOffset? LastCheckOkAt { get; set; }
    public string? LastStatus { get; set; }
    public string? LastError { get; set; }
    /// <summary>Token-ul cu care se preia licența după o plată în curs; cât există, lipsa licenței semnate înseamnă Pending.</summary>
    public string? ClaimToken { get; set; }
    public DateTimeOffset? ClaimExpiresAt { get; set; }
    public string? CheckoutUrl { get; set; }
    public string? LatestVersion { get; set; }
    public bool LatestDownloadAllowed { get; set; }
    public string? LatestDownloadUrl { get; set; }
    public string? LatestSha256 { get; set; }
    public long? LatestSize { get; set; }
    public string? LatestMd5 { get; set; }
    public string? LatestTargetAbi { get; set; }
    public string? LatestReason { get; set; }
    public string? LockedRunning { get; set; }
    public string? RollbackVersion { get; set; }
    public string? RollbackUrl { get; set; }
    public string? RollbackSha256 { get; set; }
    public long? RollbackSize { get; set; }
    public string? RollbackMd5 { get; set; }
    public string? RollbackTargetAbi { get; set; }
    public bool RollbackAllowed { get; set; }
    public string? RollbackReason { get; set; }
    public DateTimeOffset? LockedCheckAt { get; set; }
    /// <summary>Linkul de cumpărare update pass pentru versiunea rulată — butonul de upgrade.</summary>
    public string? UpgradeUrl { get; set; }
    public string? ServerSeenIp { get; set; }
    // --- Diagnostic logs (consent + trimitere) ---
    // Auto-send e opt-in (default off). <c>LastLogUploadAt</c> e pentru UI ("ultimele loguri trimise").
    public bool AutoSendLogs { get; set; }
    public DateTimeOffset? LastLogUploadAt { get; set; }
    // --- Derivate din licență (calculate, nu stocate) ---
    [JsonIgnore]
    public JsonObject? License
    {
        get
        {
            // Parsed again on every access, so edits to LicenseJson show up at once. Malformed
            // JSON throws here, and so does everything that reads License; JSON that is not an
            // object gives null.
            return LicenseJson is null ? null : JsonNode.Parse(LicenseJson) as JsonObject;
        }
    }
    [JsonIgnore]
    public string? Kind
    {
        get
        {
            return (string?)License?["kind"];
        }
    }
    [JsonIgnore]
    public DateTimeOffset? ExpiresAt
    {
        get
        {
            return ParseDate((string?)License?["expiresAt"]);
        }
    }
    [JsonIgnore]
    public DateTimeOffset? GraceUntil
    {
        get
        {
            return ParseDate((string?)License?["graceUntil"]);
        }
    }
    [JsonIgnore]
    public DateTimeOffset? UpdatesUntil
    {
        get
        {
            return ParseDate((string?)License?["updatesUntil"]);
        }
    }
    [JsonIgnore]
    public string[] Products
    {
        get
        {
            JsonArray? a = License?["products"] as JsonArray;

            // Null entries become empty strings, so the array length always matches the stored
            // array.
            return a is null ? [] : [.. a.Select(x => (string?)x ?? string.Empty)];
        }
    }

    public static DateTimeOffset? ParseDate(string? s)
    {
        // A date without an offset is taken as UTC. Null or unparseable text gives null, which the
        // callers treat as "no limit".
        return DateTimeOffset.TryParse(s, null, DateTimeStyles.AssumeUniversal, out DateTimeOffset d) ? d : null;
    }

    /// <summary>
    /// De ce e Limited: 'released' (licența a fost mutată), 'server' (licența aparține altui server), 'hardware'
    /// (hwHash pe cheie ≠ hardware-ul curent), 'expired' (restul: semnătură invalidă, expirată etc.). Pentru
    /// orice mod în afară de Limited întoarce null.
    /// </summary>
    public string? LimitedCause(string serverId, string hwHash)
    {
        // Only Limited has a cause. The checks below follow the order in Mode, so the cause
        // matches the branch that produced Limited.
        if (Mode(serverId, hwHash) != LicenseMode.Limited)
        {
            return null;
        }

        JsonObject? lic = License;

        // Limited with a key but no parseable license gives null here, and LicenseGate.Reason then
        // shows the expired message.
        if (lic is null)
        {
            return null;
        }

        if ((string?)lic["status"] == "released")
        {
            return "released";
        }

        if ((string?)lic["serverId"] != serverId)
        {
            return "server";
        }

        string? hw = (string?)lic["hwHash"];

        if (!string.IsNullOrEmpty(hw) && hw != hwHash)
        {
            return "hardware";
        }

        return "expired";
    }

    public LicenseMode Mode(string serverId, string hwHash)
    {
        // A version lock beats every other state, even having no license at all.
        if (LastStatus == "version_not_licensed")
        {
            return LicenseMode.Locked;
        }

        // Either a key or a stored license counts as having one. A key alone still goes on to the
        // signature check and ends up Limited or Pending.
        bool haveLicense = !string.IsNullOrEmpty(LicenseKey) || !string.IsNullOrEmpty(LicenseJson);

        if (!haveLicense)
        {
            return !string.IsNullOrEmpty(ClaimToken) ? LicenseMode.Pending : LicenseMode.None;
        }

        JsonObject? lic = License;

        // The signature is checked before any license field is trusted, so serverId, hwHash and
        // status below are only read from signed content.
        if (lic is null || Signature is null || !LicenseCrypto.VerifySignature(lic, Signature))
        {
            // Fără licență semnată valid: cu un claim în curs e Pending, altfel Limited.
            return !string.IsNullOrEmpty(ClaimToken) ? LicenseMode.Pending : LicenseMode.Limited;
        }

        if ((string?)lic["serverId"] != serverId)
        {
            return LicenseMode.Limited;
        }

        string? hw = (string?)lic["hwHash"];

        // hwHash pe cheie diferit de hardware-ul curent → Limited; cheile fără hwHash sunt acceptate.
        if (!string.IsNullOrEmpty(hw) && hw != hwHash)
        {
            return LicenseMode.Limited;
        }

        // Licența trebuie să includă produsul acestui plugin.
        if (!lic["products"]!.AsArray().Any(p => (string?)p == "jf-cashier"))
        {
            return LicenseMode.Limited;
        }

        string st = (string?)lic["status"] ?? "";
        DateTimeOffset now = DateTimeOffset.UtcNow;

        // A passed graceUntil forces Limited whatever the status is, past_due included.
        if (GraceUntil is { } g && g < now)
        {
            return LicenseMode.Limited;
        }

        // past_due keeps working after expiresAt, bounded only by graceUntil above.
        if (ExpiresAt is { } e && e < now && st != "past_due")
        {
            return LicenseMode.Limited;
        }

        // Any status not listed, such as "released", is Limited.
        return st switch
        {
            "trialing" => LicenseMode.Trial,
            "active" => LicenseMode.Active,
            "past_due" => LicenseMode.PastDue,
            _ => LicenseMode.Limited,
        };
    }

    /// <summary>Fișierul de stare: <c>&lt;dataFolder&gt;/license/license.json</c>.</summary>
    public static string PathFor(string dataFolder)
    {
        return Path.Combine(dataFolder, "license", "license.json");
    }

    public static LicenseState Load(string dataFolder)
    {
        try
        {
            string path = PathFor(dataFolder);

            if (File.Exists(path))
            {
                // Any read or parse failure gives an empty state, so a damaged file behaves like
                // no license.
                return JsonSerializer.Deserialize<LicenseState>(Protect.Unprotect(File.ReadAllBytes(path)), Json) ?? new LicenseState();
            }
        }
        catch (Exception)
        {
        }

        return new LicenseState();
    }

    /// <summary>Scrie atomic (tmp + replace), trecut prin <see cref="Protect"/>.</summary>
    public void Save(string dataFolder)
    {
        string path = PathFor(dataFolder);

        _ = Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        byte[] data = Protect.ProtectBytes(JsonSerializer.SerializeToUtf8Bytes(this, Json));
        // The data is written to a side file and then moved over the real one, so a crash
        // mid-write leaves the previous file intact.
        string tmp = path + ".tmp";

        File.WriteAllBytes(tmp, data);
        File.Move(tmp, path, overwrite: true);

        try
        {
            if (!OperatingSystem.IsWindows())
            {
                // Owner read/write only. A failure, for example on a filesystem without Unix
                // modes, is ignored and the save still counts.
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 3600 seconds.
    /// </summary>
    public int FreshForSeconds { get; set; } = (int)TimeSpan.FromHours(1).TotalSeconds;

    /// <summary>
    /// Null properties are left out of the file and read back as null.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
