using System.Net.Http.Json;
using System.Text.Json;
using Cashier.Billing;
using Microsoft.AspNetCore.Builder;
using Stubs.Jellyfin;
using Xunit;

namespace Cashier.Tests;

/// <summary>The tests that go through the host share one host, started once per run.</summary>
[CollectionDefinition("Host")]
public sealed class HostCollection : ICollectionFixture<HostFixture>;

/// <summary>
/// The Jellyfin stand-in with the plugin, built in-process as the start command builds it, on a
/// temporary data folder and a free loopback port, beside the licence and Stripe stand-ins.
/// </summary>
public sealed class HostFixture : IAsyncLifetime
{
    private WebApplication _app = null!;

    /// <summary>The host's base URL, ending in '/'.</summary>
    public string BaseUrl { get; private set; } = string.Empty;

    /// <summary>The host's data folder (users, plugin configuration and data, log/, outbox/).</summary>
    public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "jf-host-" + Guid.NewGuid().ToString("N"));

    public string AdminToken { get; private set; } = string.Empty;

    /// <summary>A client signed in as the administrator "admin".</summary>
    public HttpClient Admin { get; private set; } = null!;

    public IServiceProvider Services => _app.Services;

    /// <summary>A client on the host, signed in with <paramref name="token"/> when one is given.</summary>
    public HttpClient Client(string? token = null)
    {
        var client = new HttpClient { BaseAddress = new Uri(BaseUrl) };
        if (token is not null)
        {
            client.DefaultRequestHeaders.Add("X-Emby-Token", token);
        }

        return client;
    }

    /// <summary>Creates a Jellyfin user through POST /Users/New and signs it in: its id ("N" form) and token.</summary>
    public async Task<(string Id, string Token)> NewUserAsync(string name)
    {
        (await Admin.PostAsJsonAsync("Users/New", new { Name = name })).EnsureSuccessStatusCode();
        using var client = Client();
        var answer = await client.PostAsJsonAsync("Users/AuthenticateByName", new { Username = name });
        using var json = JsonDocument.Parse(await answer.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
        return (json.RootElement.GetProperty("User").GetProperty("Id").GetString()!, json.RootElement.GetProperty("AccessToken").GetString()!);
    }

    public async Task InitializeAsync()
    {
        _ = Stand.LicenseApi;
        _app = JellyfinHost.Build(DataDir, "http://127.0.0.1:0");
        await _app.StartAsync();
        BaseUrl = _app.Urls.First().TrimEnd('/') + "/";
        AdminToken = JellyfinHost.AdminToken(_app);
        Admin = Client(AdminToken);

        // The registration link is made just after start, on a background task.
        for (var i = 0; i < 100 && CashierHost.Manager?.Registration.IsReady != true; i++)
        {
            await Task.Delay(50);
        }
    }

    public async Task DisposeAsync()
    {
        Admin.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
        try
        {
            Directory.Delete(DataDir, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
