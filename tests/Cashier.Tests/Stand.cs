using Microsoft.AspNetCore.Builder;
using Stubs.Licensing;
using Stubs.Stripe;

namespace Cashier.Tests;

/// <summary>
/// The licence and Stripe stand-ins shared by the whole test run: each started once, on a free
/// loopback port, with CASHIER_LICENSE_API pointed at the licence one.
/// </summary>
public static class Stand
{
    private static readonly Lazy<(string License, string Stripe)> Started = new(() =>
    {
        var license = Start(LicensingStub.Build(["--urls", "http://127.0.0.1:0"]));
        Environment.SetEnvironmentVariable("CASHIER_LICENSE_API", license);
        return (license, Start(StripeStub.Build(["--urls", "http://127.0.0.1:0"])));
    });

    /// <summary>The licence stand-in's base URL, ending in '/'.</summary>
    public static string LicenseApi => Started.Value.License;

    /// <summary>The Stripe stand-in's base URL, ending in '/'.</summary>
    public static string StripeApi => Started.Value.Stripe;

    private static string Start(WebApplication app)
    {
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First().TrimEnd('/') + "/";
    }
}
