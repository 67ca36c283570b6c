using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Cashier.Billing;
using MediaBrowser.Model.Plugins;

namespace Cashier;

public class PluginConfiguration : BasePluginConfiguration
{
    public bool Enabled { get; set; }

    /// <summary>Nume comercial afișat la plată și în portalul clientului.</summary>
    public string ServiceName { get; set; } = string.Empty;

    /// <summary>Adresa publică a serverului Jellyfin.</summary>
    public string PublicUrl { get; set; } = string.Empty;

    public string Currency { get; set; } = "eur";

    public Plan[] Plans { get; set; } = DefaultPlans();

    public string? StripeWebhookEndpointId { get; set; }

    public string? StripeProductId { get; set; }

    public string? StripePortalConfigurationId { get; set; }

    public string? StripeAccountId { get; set; }

    /// <summary>Zile de probă gratuită la abonamentele noi.</summary>
    public int TrialDays { get; set; }

    /// <summary>Permiți clientului să introducă un cod promoțional (cupon) la plată.</summary>
    public bool AllowPromotionCodes { get; set; }

    /// <summary>Cere adresa de facturare la plată — necesară firmelor, pentru factură.</summary>
    public bool CollectBillingAddress { get; set; }

    /// <summary>Taxele se calculează de Stripe Tax la plată.</summary>
    public bool AutomaticTax { get; set; }

    public int DeleteSuspendedAfterDays { get; set; }

    public int GraceDays { get; set; } = 3;

    public bool EnforceStreamLimit { get; set; } = true;

    public bool NotifyAdminOnPayment { get; set; } = true;

    public bool NotifyAdminOnFailure { get; set; } = true;

    public bool EmailUserOnSuspend { get; set; } = true;

    public bool EmailUserOnReactivate { get; set; } = true;

    public bool EmailInvoiceUpcoming { get; set; } = true;

    public int InvoiceReminderDays { get; set; } = 3;

    public bool EmailInvoiceFailed { get; set; } = true;

    public bool EmailInvoicePaid { get; set; } = true;

    public int ReconcileMinutes { get; set; } = 15;

    /// <summary>Planurile implicite: 1–4 ecrane, lunar și anual (anul costă cât 10 luni). Preț în cenți.</summary>
    public static Plan[] DefaultPlans()
    {
        var list = new List<Plan>();
        var monthly = new long[] { 500, 800, 1100, 1400 };
        // d runs 1..4 and indexes monthly[d - 1], so the device count follows the array length.
        for (var d = 1; d <= monthly.Length; d++)
        {
            list.Add(new Plan { Id = Plan.MakeId("month", d), Interval = "month", Devices = d, Amount = monthly[d - 1] });
            list.Add(new Plan { Id = Plan.MakeId("year", d), Interval = "year", Devices = d, Amount = monthly[d - 1] * 10 });
        }
        return list.ToArray();
    }

    /// <summary>
    /// 32 random bytes encoded as Base64, a 44-character string.
    /// </summary>
    public static string NewSecret()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
}
