using Cashier.Billing;
using Jellyfin.Data.Events.Users;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace Cashier;

/// <summary>
/// Jellyfin găsește singur orice clasă care implementează IPluginServiceRegistrator.
/// </summary>
public sealed class PluginServiceRegistrator : IPluginServiceRegistrator
{
    public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
    {
        // Both hosted services start with the server; the order here is their registration order.
        serviceCollection.AddHostedService<Licensing.LicenseEntryPoint>();
        serviceCollection.AddHostedService<CashierHost>();

        // Consumatorul de eveniment e înregistrat scoped, ca să nu țină viu un DbContext din scopul rădăcină.
        serviceCollection.AddScoped<IEventConsumer<UserDeletedEventArgs>, UserDeletedConsumer>();
    }
}
