using System;
using System.IO;
using System.Text.Json;
using Cashier.Licensing;

namespace Cashier.Billing;

/// <summary>The stored secrets; <see cref="StripeSecretKey"/> is empty while unset.</summary>
public sealed class SecretValues
{
    public string StripeSecretKey { get; set; } = string.Empty;

    public string? StripeWebhookSecret { get; set; }

    /// <summary>Another address for Stripe's API; null keeps Stripe's own.</summary>
    public string? StripeApiBase { get; set; }

    /// <summary>Signs the pay links.</summary>
    public string LinkSecret { get; set; } = string.Empty;
}

/// <summary>
/// The Stripe keys and the pay-link secret, kept apart from the plugin configuration (which the dashboard
/// reads back) in <c>secrets.json</c>, passed through <see cref="Protect"/> like the licence state.
/// </summary>
public static class Secrets
{
    private static readonly object Lock = new();
    private static string? _path;

    public static SecretValues Current { get; private set; } = new();

    public static void Init(string folder)
    {
        lock (Lock)
        {
            _path = Path.Combine(folder, "secrets.json");
            Current = File.Exists(_path)
                ? JsonSerializer.Deserialize<SecretValues>(Protect.Unprotect(File.ReadAllBytes(_path))) ?? new SecretValues()
                : new SecretValues();
        }

        // The pay-link secret is made once, on first use, and kept from then on.
        if (string.IsNullOrEmpty(Current.LinkSecret))
        {
            Update(s => s.LinkSecret = PluginConfiguration.NewSecret());
        }
    }

    public static void Update(Action<SecretValues> change)
    {
        lock (Lock)
        {
            change(Current);
            if (_path is null)
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllBytes(tmp, Protect.ProtectBytes(JsonSerializer.SerializeToUtf8Bytes(Current)));
            File.Move(tmp, _path, overwrite: true);
        }
    }

    /// <summary>Only the start and the end of a key; empty for none.</summary>
    public static string Mask(string? key)
        => string.IsNullOrEmpty(key) ? string.Empty
            : key.Length <= 14 ? key[..Math.Min(3, key.Length / 2)] + "…"
            : key[..9] + "…" + key[^5..];
}
