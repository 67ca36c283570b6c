/*
 * Registers the plugin with Jellyfin and exposes a static Instance that the constructor sets. It
 * also publishes a static ConfigurationChanged event that fires after each configuration save.
 * Before saving, UpdateConfiguration copies the stored Stripe account, product, portal and webhook
 * ids into the incoming settings. For each plan it recomputes the id from interval and devices,
 * then copies the price data from the stored plan with the same id. GetPages serves an admin page
 * and its script, plus a license page and its script, from embedded resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cashier.Billing;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace Cashier;

public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
{
    public static readonly Guid PluginId = new("f49a56d3-fde3-47ea-aa81-3ce886385456");

    public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer) : base(applicationPaths, xmlSerializer)
    {
        // Instance stays null until Jellyfin constructs the plugin. Static code reads
        // configuration through it.
        Instance = this;
    }

    public static Plugin? Instance { get; private set; }

    public static event EventHandler? ConfigurationChanged;

    public override string Name => "Cashier by TaldeRo";

    public override string Description
        => Localization.L.T("Vinde abonamente lunare sau anuale la serverul tău Jellyfin prin Stripe; plata activează contul, neplata îl suspendă.", "Sell monthly or yearly subscriptions to your Jellyfin server through Stripe; payment activates the account, non-payment suspends it.");

    public override Guid Id => PluginId;

    /// <summary>Directorul de date al plugin-ului.</summary>
    public string StoreDirectory => System.IO.Path.Combine(DataFolderPath, "data");

    public override void UpdateConfiguration(BasePluginConfiguration configuration)
    {
        // The carry-over runs only when the incoming object is a PluginConfiguration and a current
        // configuration exists. Otherwise the incoming object is saved unchanged.
        if (configuration is PluginConfiguration incoming && Configuration is { } kept)
        {
            // Id-urile Stripe nu vin din UI, ci din Test conexiune și din crearea automată.
            incoming.StripeAccountId = kept.StripeAccountId;
            incoming.StripeProductId = kept.StripeProductId;
            incoming.StripePortalConfigurationId = kept.StripePortalConfigurationId;
            incoming.StripeWebhookEndpointId = kept.StripeWebhookEndpointId;

            foreach (var plan in incoming.Plans)
            {
                // Recomputing the id means a stored plan is matched by its interval and device
                // pair, not by any id the form sent.
                plan.Id = Plan.MakeId(plan.Interval, plan.Devices);
                var stored = kept.Plans.FirstOrDefault(p => p.Id == plan.Id);
                // When no stored plan matches, the price id and currency become null and the
                // amount 0. EnsurePriceAsync then sees no stored price and creates a new one.
                plan.StripePriceId = stored?.StripePriceId;
                plan.StripeAmount = stored?.StripeAmount ?? 0;
                plan.StripeCurrency = stored?.StripeCurrency;
            }
        }

        base.UpdateConfiguration(configuration);
        // The event is raised only after base.UpdateConfiguration returns, so handlers see the
        // saved settings.
        ConfigurationChanged?.Invoke(this, EventArgs.Empty);
    }

    public IEnumerable<PluginPageInfo> GetPages()
    {
        return
        [
            new PluginPageInfo
            {
                Name = "cashier",
                DisplayName = "Cashier",
                EmbeddedResourcePath = "Cashier.Configuration.cashier.html",
                EnableInMainMenu = true,
                MenuIcon = "payments"
            },
            new PluginPageInfo
            {
                Name = "cashierjs",
                EmbeddedResourcePath = "Cashier.Configuration.cashier.js"
            },
            new PluginPageInfo
            {
                Name = "cashierlicense",
                DisplayName = Localization.L.T("Licență", "License"),
                EmbeddedResourcePath = "Cashier.Configuration.cashierlicense.html",
                EnableInMainMenu = false
            },
            new PluginPageInfo
            {
                Name = "cashierlicensejs",
                EmbeddedResourcePath = "Cashier.Configuration.cashierlicense.js"
            }
        ];
    }
}
