using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Cashier.Billing;
using Xunit;

namespace Cashier.Tests.Api;

/// <summary>
/// What the job tests share: calls to the host stand-in, a fresh user, a tracked subscriber and a
/// pay link. Each test runs with a public address set; the plugin's settings and secrets are put
/// back as they were when it ends.
/// </summary>
public abstract class ApiTest : IDisposable
{
    /// <summary>The token argument for a call made with no token at all.</summary>
    protected const string Anon = "";

    private static readonly JsonNodeOptions Options = new() { PropertyNameCaseInsensitive = true };

    private readonly string _settings = JsonSerializer.Serialize(Plugin.Instance!.Configuration);
    private readonly SecretValues _secrets = JsonSerializer.Deserialize<SecretValues>(JsonSerializer.Serialize(Secrets.Current))!;

    protected ApiTest(HostFixture host)
    {
        Host = host;
        Plugin.Instance!.Configuration.PublicUrl = host.BaseUrl.TrimEnd('/');
    }

    protected HostFixture Host { get; }

    protected static BillingManager Manager => CashierHost.Manager!;

    /// <summary>A request with the admin's token unless another (or <see cref="Anon"/>) is given; a body makes it a POST.</summary>
    protected async Task<HttpResponseMessage> Send(string path, object? body = null, string? token = null, HttpMethod? method = null)
    {
        using var client = Host.Client(token == Anon ? null : token ?? Host.AdminToken);
        using var request = new HttpRequestMessage(method ?? (body is null ? HttpMethod.Get : HttpMethod.Post), path)
        {
            Content = body is null ? null : JsonContent.Create(body),
        };
        return await client.SendAsync(request);
    }

    /// <summary>The JSON of a call that must answer 200, read with names in any case.</summary>
    protected async Task<JsonNode> Call(string path, object? body = null, string? token = null)
    {
        using var answer = await Send(path, body, token);
        var text = await answer.Content.ReadAsStringAsync();
        Assert.True(answer.StatusCode == HttpStatusCode.OK, $"{path}: {answer.StatusCode} {text}");
        return JsonNode.Parse(text, Options)!;
    }

    /// <summary>An action of the admin's subscriber panel.</summary>
    protected Task<JsonNode> Act(string action, string userId)
        => Call("Cashier/Admin/Subscriber", new { Action = action, UserId = userId });

    protected async Task<(string Id, string Token, string Name)> NewUser()
    {
        var name = "u" + Guid.NewGuid().ToString("N")[..10];
        var (id, token) = await Host.NewUserAsync(name);
        return (id, token, name);
    }

    /// <summary>Whether the Jellyfin user is disabled, as GET /Users shows it.</summary>
    protected async Task<bool> Disabled(string userId)
        => (bool)(await Call("Users")).AsArray().Single(u => (string?)u!["Id"] == userId)!["Policy"]!["IsDisabled"]!;

    /// <summary>Puts a user on the plugin's books, as a checkout or the admin would.</summary>
    protected static Subscriber Track(string userId, string name, Action<Subscriber>? set = null)
        => Manager.Store.Write(d =>
        {
            var sub = SubscriptionStore.GetOrAdd(d, userId, name, DateTimeOffset.UtcNow);
            set?.Invoke(sub);
            return sub;
        });

    /// <summary>The token of a pay link issued by the admin's "link" action.</summary>
    protected async Task<string> Link(string userId)
    {
        var url = new Uri((string)(await Act("link", userId))["Url"]!);
        return Uri.UnescapeDataString(url.Query.Split("t=")[1].Split('&')[0]);
    }

    public void Dispose()
    {
        // The saved settings go back through the plugin's own save; the Stripe ids it keeps from the
        // live ones are then set back to the saved ones too.
        Plugin.Instance!.UpdateConfiguration(JsonSerializer.Deserialize<PluginConfiguration>(_settings)!);
        Plugin.Instance.Configuration.Plans = JsonSerializer.Deserialize<PluginConfiguration>(_settings)!.Plans;
        Plugin.Instance.SaveConfiguration();
        Secrets.Update(s =>
        {
            s.StripeSecretKey = _secrets.StripeSecretKey;
            s.StripeWebhookSecret = _secrets.StripeWebhookSecret;
            s.StripeApiBase = _secrets.StripeApiBase;
        });
        GC.SuppressFinalize(this);
    }
}
