using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Cashier.Billing;
using Cashier.Licensing;
namespace Cashier.Integration;
/// <summary>
/// Static entry points for the Registration plugin, reached without a compile-time reference.
/// </summary>
public static class CashierBridge
{
    public const int Version = 1;
    /// <summary>
    /// Public static field, open to writes from outside the plugin.
    /// </summary>
    public static bool ExternalGuard;

    /// <summary>Billing is running and the license allows full use.</summary>
    public static bool IsRunning() => CashierHost.Manager is not null && LicenseGate.AllowsFull;

    /// <summary>Active plans as <c>[id, interval, devices]</c>.</summary>
    public static string[][] Plans() =>
        [.. (Plugin.Instance?.Configuration.Plans ?? [])
            .Where(p => p.Active)
            .Select(p => new[] { p.Id, p.Interval, p.Devices.ToString(CultureInfo.InvariantCulture) })];

    /// <summary>
    /// The plan details of a user's subscription.
    /// No billing manager or no subscription for the user → null.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? PlanFor(string userId)
    {
        BillingManager? m = CashierHost.Manager;

        if (m is null)
        {
            return null;
        }

        // Matches the stored key form: dashes removed and lowercased, for example "AB-12" becomes
        // "ab12".
        string key = userId.Replace("-", string.Empty).ToLowerInvariant();
        Subscriber? s = m.Store.Read(d => SubscriptionStore.Find(d, key));

        if (s is null)
        {
            return null;
        }

        return new Dictionary<string, string>
        {
            ["PlanId"] = s.PlanId ?? string.Empty,
            ["Devices"] = s.Devices.ToString(CultureInfo.InvariantCulture),
            ["Interval"] = s.Interval ?? string.Empty,
            ["Status"] = s.Status,
            ["Access"] = s.Access,
            ["Exempt"] = s.Exempt ? "true" : "false",
        };
    }

    /// <summary>The path of the plugin's page.</summary>
    public static string UpgradePath() => "/Cashier/Page";
}
