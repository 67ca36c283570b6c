using System;

namespace Cashier.Licensing;

/// <summary>
/// The plugin's fixed facts for the licence service: its version, the User-Agent it sends and the
/// service's base address.
/// </summary>
public static class LicenseConfig
{
    /// <summary>The plugin assembly's version as the project sets it, e.g. "1.0.0".</summary>
    public static string PluginVersion { get; } = typeof(LicenseConfig).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static string UserAgent => "Cashier/" + PluginVersion;

    /// <summary>
    /// Read on every access from CASHIER_LICENSE_API, so runs and tests can point it at the
    /// stand-in; always ends with '/', so "v1/…" resolves beneath it.
    /// </summary>
    public static string ApiBase
        => Environment.GetEnvironmentVariable("CASHIER_LICENSE_API") is { Length: > 0 } api
            ? api.TrimEnd('/') + "/"
            : "https://licensing.example/api/";
}
