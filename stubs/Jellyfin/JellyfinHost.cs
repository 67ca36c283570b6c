// Stands in for the Jellyfin server, which cannot be had: it creates the Cashier plugin as Jellyfin's
// plugin manager does, runs its PluginServiceRegistrator, starts its hosted services, serves its
// controllers and pages with the "RequiresElevation" policy, writes the server log with Serilog,
// gives the plugin the stand-in services of Services.cs and offers only the Jellyfin endpoints the
// plugin's jobs hang on.
using System.Reflection;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Cashier;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.QuickConnect;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Activity;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Session;
using MediaBrowser.Model.Users;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Registration.Integration;
using Serilog;
using Serilog.Events;

namespace Stubs.Jellyfin;

public static class JellyfinHost
{
    private const string Template = "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz}] [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}";

    /// <summary>The whole host on a data folder (users, plugin configuration and data, log, outbox), listening on <paramref name="url"/>.</summary>
    public static WebApplication Build(string dataDir, string url)
    {
        var server = new Server(Path.GetFullPath(dataDir));
        Directory.CreateDirectory(server.PluginConfigurationsPath);
        RegistrationBridge.Outbox = Path.Combine(server.ProgramDataPath, "outbox");

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Host.UseSerilog(new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("System", LogEventLevel.Warning)
            .WriteTo.Console(outputTemplate: Template)
            .WriteTo.File(Path.Combine(server.LogDirectoryPath, "log_.log"), rollingInterval: RollingInterval.Day, outputTemplate: Template)
            .CreateLogger(), dispose: true);

        // As Jellyfin's plugin manager: the plugin gets its paths and serializer, then its assembly path, folder and version.
        var plugin = new Plugin(StandIn<IApplicationPaths>.For(server), StandIn<IXmlSerializer>.For(new Xml()));
        var version = typeof(Plugin).Assembly.GetName().Version!;
        plugin.SetAttributes(typeof(Plugin).Assembly.Location, Path.Combine(server.PluginsPath, "Cashier_" + version), version);

        var users = new Users(Path.Combine(server.ProgramDataPath, "users.json"));
        var s = builder.Services;
        s.AddSingleton(plugin).AddSingleton(server).AddSingleton(users)
            .AddSingleton(new ServerConfig(builder.Configuration["UICulture"] ?? "en-US"));
        Add<IApplicationPaths, Server>(s);
        Add<IServerApplicationHost, Server>(s);
        Add<IUserManager, Users>(s);
        Add<ISessionManager, SessionList>(s);
        Add<IActivityManager, Activity>(s);
        Add<IQuickConnect, QuickConnect>(s);
        Add<IServerConfigurationManager, ServerConfig>(s);
        Add<IAuthorizationContext, AuthContext>(s);
        new PluginServiceRegistrator().RegisterServices(s, StandIn<IServerApplicationHost>.For(server));

        s.ConfigureHttpJsonOptions(o => Json(o.SerializerOptions));
        s.AddControllers().AddApplicationPart(typeof(Plugin).Assembly).AddJsonOptions(o => Json(o.JsonSerializerOptions));
        s.AddDataProtection().UseEphemeralDataProtectionProvider();
        s.AddAuthentication("Token").AddScheme<AuthenticationSchemeOptions, TokenAuth>("Token", null);
        s.AddAuthorization(o => o.AddPolicy("RequiresElevation", p => p.RequireRole("Administrator")));

        var app = builder.Build();
        users.Services = app.Services;

        // As Jellyfin's exception middleware: the error's message as plain text, the status by its kind.
        app.Use(async (c, next) =>
        {
            try
            {
                await next(c);
            }
            catch (Exception e) when (!c.Response.HasStarted)
            {
                c.Response.StatusCode = e switch { ArgumentException => 400, FileNotFoundException => 404, _ => 500 };
                await c.Response.WriteAsync(e.Message);
            }
        });
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        Map(app, plugin, users);
        app.Lifetime.ApplicationStarted.Register(() => app.Logger.LogInformation("Jellyfin stand-in listening on {Urls}", string.Join(", ", app.Urls)));
        return app;
    }

    public static string AdminToken(WebApplication app) => app.Services.GetRequiredService<Users>().Admin.Token;

    /// <summary>The access token, as Jellyfin reads it: X-Emby-Token, api_key, or Token="…" in the authorization header.</summary>
    public static string? Token(HttpRequest r)
        => NonEmpty(r.Headers["X-Emby-Token"]) ?? NonEmpty(r.Query["api_key"]) ?? AuthParam(r, "Token");

    public static string? DeviceId(HttpRequest r) => NonEmpty(r.Headers["X-Emby-Device-Id"]) ?? AuthParam(r, "DeviceId");

    private static void Map(WebApplication app, Plugin plugin, Users users)
    {
        var admin = "RequiresElevation";
        Users.Account Me(HttpContext c) => users.ByToken(Token(c.Request))!;

        // A sign-in stand-in: no password check, but a disabled account is refused.
        app.MapPost("/Users/AuthenticateByName", (Named body, Server server) =>
            users.ByName(body.Username ?? string.Empty) is { Policy.IsDisabled: false } a
                ? Results.Ok(new { User = users.GetUserDto(a.User, null), AccessToken = a.Token, ServerId = server.SystemId })
                : Results.Unauthorized());
        app.MapGet("/Users", () => users.GetUsers().Select(u => users.GetUserDto(u, null))).RequireAuthorization();
        // A password in the body is not read here, unlike Jellyfin, which sets it on the new user.
        app.MapPost("/Users/New", async (Named body) =>
        {
            try
            {
                return Results.Ok(users.GetUserDto(await users.CreateUserAsync(body.Name ?? string.Empty), null));
            }
            catch (ArgumentException e)
            {
                return Results.BadRequest(e.Message);
            }
        }).RequireAuthorization(admin);
        app.MapPost("/Users/{id:guid}/Policy", async (Guid id, UserPolicy policy) =>
        {
            if (users.Find(id) is null)
            {
                return Results.NotFound();
            }

            await users.UpdatePolicyAsync(id, policy);
            return Results.NoContent();
        }).RequireAuthorization(admin);
        // Jellyfin refuses to delete the last administrator; here any user can be removed, and
        // Users.Admin then throws.
        app.MapDelete("/Users/{id:guid}", async (Guid id) =>
        {
            if (users.Find(id) is null)
            {
                return Results.NotFound();
            }

            await users.DeleteUserAsync(id);
            return Results.NoContent();
        }).RequireAuthorization(admin);

        app.MapPost("/Sessions/Playing", (HttpContext c, PlaybackStartInfo info, SessionList sessions) =>
        {
            sessions.Play(Me(c).User, DeviceId(c.Request) ?? "default", info.ItemId);
            return Results.NoContent();
        }).RequireAuthorization();
        app.MapGet("/Sessions", (SessionList sessions) => sessions.Sessions.Select(x => new
        {
            x.Id, x.UserId, x.UserName, x.DeviceId, NowPlayingItem = x.NowPlayingItem is { } i ? new { i.Id } : null
        })).RequireAuthorization();
        app.MapPost("/QuickConnect/Initiate", (HttpContext c, QuickConnect quick) => quick.Initiate(DeviceId(c.Request) ?? "default"));
        // Paging and filter query parameters are not read: every entry is returned, newest first,
        // since the queue holds them oldest first.
        app.MapGet("/System/ActivityLog/Entries", (Activity activity) =>
        {
            var items = activity.Entries.Reverse().ToList();
            return new { Items = items, TotalRecordCount = items.Count };
        }).RequireAuthorization(admin);

        app.MapGet("/Plugins/{id:guid}/Configuration", (Guid id) => id == plugin.Id ? Results.Ok(plugin.Configuration) : Results.NotFound())
            .RequireAuthorization(admin);
        app.MapPost("/Plugins/{id:guid}/Configuration", async (Guid id, HttpRequest request) =>
        {
            if (id != plugin.Id)
            {
                return Results.NotFound();
            }

            plugin.UpdateConfiguration((BasePluginConfiguration)(await request.ReadFromJsonAsync(plugin.ConfigurationType))!);
            return Results.NoContent();
        }).RequireAuthorization(admin);

        // The dashboard shell (web/) and the plugin's pages, from their embedded resources.
        app.MapGet("/web/configurationpage", (string name) =>
            plugin.GetPages().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) is { } page
                ? Resource(typeof(Plugin).Assembly, page.EmbeddedResourcePath)
                : Results.NotFound());
        app.MapGet("/web/{file}", (string file) => Resource(typeof(JellyfinHost).Assembly, "web." + file));

        // The Registration plugin's sign-up: a new Jellyfin user handed to its bridge.
        app.MapPost("/Registration/Register", async (Named body) =>
        {
            try
            {
                var user = await users.CreateUserAsync(body.Username ?? string.Empty);
                var id = user.Id.ToString("N");
                return Results.Ok(new { UserId = id, Link = RegistrationBridge.Register(id, user.Username, body.Email ?? string.Empty, body.Language ?? "en") });
            }
            catch (ArgumentException e)
            {
                return Results.BadRequest(e.Message);
            }
        });
    }

    private static IResult Resource(Assembly assembly, string name)
        => assembly.GetManifestResourceStream(name) is { } stream
            ? Results.Stream(stream, name.EndsWith(".js", StringComparison.Ordinal) ? "application/javascript" : "text/html; charset=utf-8")
            : Results.NotFound();

    // Jellyfin's JSON: PascalCase names, enums as strings, ids without dashes; reads ignore case.
    private static void Json(JsonSerializerOptions o)
    {
        o.PropertyNamingPolicy = null;
        o.Converters.Add(new JsonStringEnumConverter());
        o.Converters.Add(new GuidN());
    }

    private static void Add<TService, TImpl>(IServiceCollection s) where TService : class where TImpl : class
    {
        s.TryAddSingleton<TImpl>();
        s.AddSingleton(sp => StandIn<TService>.For(sp.GetRequiredService<TImpl>()));
    }

    private static string? NonEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    private static string? AuthParam(HttpRequest r, string name)
        => Regex.Match($"{r.Headers.Authorization} {r.Headers["X-Emby-Authorization"]}", $"\\b{name}=\"([^\"]*)\"") is { Success: true } m ? m.Groups[1].Value : null;

    private sealed class GuidN : JsonConverter<Guid>
    {
        public override Guid Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => Guid.Parse(reader.GetString()!);

        public override void Write(Utf8JsonWriter writer, Guid value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString("N"));
    }

    /// <summary>The request bodies of the sign-in, new user and sign-up endpoints.</summary>
    public sealed record Named(string? Username, string? Name, string? Email, string? Language);

    /// <summary>The token's user, with the role "Administrator" for an administrator; a disabled account is not signed in.</summary>
    private sealed class TokenAuth(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, Users users)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (users.ByToken(Token(Request)) is not { Policy.IsDisabled: false } a)
            {
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            var identity = new ClaimsIdentity(
                [new Claim(ClaimTypes.NameIdentifier, a.Id.ToString("N")), new Claim(ClaimTypes.Role, a.Policy.IsAdministrator ? "Administrator" : "User")],
                Scheme.Name);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
        }
    }
}
