// Stand-ins of the Jellyfin server services the Cashier plugin calls. Jellyfin itself cannot be had,
// so each class here does, for real, only what the plugin (and this host's endpoints) call; StandIn<T>
// hands it out as the Jellyfin interface, and every other member of that interface throws
// NotSupportedException.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Jellyfin.Data.Events;
using Jellyfin.Data.Events.Users;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.QuickConnect;
using MediaBrowser.Model.Session;
using MediaBrowser.Model.Users;
using Microsoft.Extensions.Logging.Abstractions;

namespace Stubs.Jellyfin;

/// <summary>A Jellyfin interface answered by an object with the same members; the members it lacks throw NotSupportedException.</summary>
public class StandIn<T> : DispatchProxy where T : class
{
    private object _impl = null!;

    public static T For(object impl)
    {
        var proxy = Create<T, StandIn<T>>();
        ((StandIn<T>)(object)proxy)._impl = impl;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var target = _impl.GetType().GetMethod(method!.Name, [.. method.GetParameters().Select(p => p.ParameterType)])
            ?? throw new NotSupportedException($"{typeof(T).Name}.{method.Name}");
        try
        {
            return target.Invoke(_impl, args);
        }
        catch (TargetInvocationException e) when (e.InnerException is not null)
        {
            ExceptionDispatchInfo.Throw(e.InnerException);
            throw;
        }
    }
}

/// <summary>IApplicationPaths and IServerApplicationHost: folders under the data folder, and a SystemId kept there.</summary>
public sealed class Server(string data)
{
    public string ProgramDataPath => data;
    public string PluginsPath => Path.Combine(data, "plugins");
    public string PluginConfigurationsPath => Path.Combine(PluginsPath, "configurations");
    public string LogDirectoryPath => Path.Combine(data, "log");

    public string SystemId { get; } = File.Exists(Path.Combine(data, "system_id"))
        ? File.ReadAllText(Path.Combine(data, "system_id"))
        : Keep(Path.Combine(data, "system_id"), Guid.NewGuid().ToString("N"));

    private static string Keep(string file, string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, value);
        return value;
    }
}

/// <summary>IXmlSerializer over System.Xml.Serialization, which BasePlugin uses for its configuration.</summary>
public sealed class Xml
{
    public object? DeserializeFromFile(Type type, string file)
    {
        using var stream = File.OpenRead(file);
        return new System.Xml.Serialization.XmlSerializer(type).Deserialize(stream);
    }

    public void SerializeToFile(object obj, string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var stream = File.Create(file);
        new System.Xml.Serialization.XmlSerializer(obj.GetType()).Serialize(stream, obj);
    }
}

/// <summary>IUserManager: users with their policies and one access token each, kept in users.json.</summary>
public sealed class Users
{
    private readonly string _file;
    private readonly List<Account> _all;

    public Users(string file)
    {
        _file = file;
        _all = File.Exists(file) ? JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(file))! : [];
        if (_all.Count == 0)
        {
            Add("admin").Policy.IsAdministrator = true;
            Save();
        }
    }

    public event EventHandler<GenericEventArgs<User>>? OnUserUpdated;

    /// <summary>Set by the host once built: DeleteUserAsync hands the event to its consumers.</summary>
    public IServiceProvider? Services { get; set; }

    public Account Admin => Locked(() => _all.First(a => a.Policy.IsAdministrator));

    public Account? Find(Guid id) => Locked(() => _all.FirstOrDefault(a => a.Id == id));

    public Account? ByName(string name) => Locked(() => _all.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)));

    public Account? ByToken(string? token) => Locked(() => _all.FirstOrDefault(a => token is not null && a.Token == token));

    public IEnumerable<User> GetUsers() => Locked(() => _all.Select(a => a.User).ToList());

    public User? GetUserById(Guid id) => Find(id)?.User;

    public UserDto GetUserDto(User user, string? remoteEndPoint)
        => new() { Id = user.Id, Name = user.Username, Policy = Copy(Find(user.Id)?.Policy ?? new UserPolicy()) };

    public Task<User> CreateUserAsync(string name)
    {
        // Only empty and duplicate names are refused here; Jellyfin also rejects names with
        // characters outside its allowed set.
        if (string.IsNullOrWhiteSpace(name) || ByName(name) is not null)
        {
            throw new ArgumentException("A user with the name '" + name + "' already exists or the name is empty.");
        }

        var user = Locked(() => Add(name).User);
        Save();
        return Task.FromResult(user);
    }

    public Task UpdatePolicyAsync(Guid userId, UserPolicy policy)
    {
        var account = Find(userId) ?? throw new ResourceNotFoundException("No user with id " + userId);
        account.Policy = Copy(policy);
        Save();
        OnUserUpdated?.Invoke(this, new GenericEventArgs<User>(account.User));
        return Task.CompletedTask;
    }

    public async Task DeleteUserAsync(Guid userId)
    {
        // There is no last-administrator check here, unlike Jellyfin's user manager, which throws
        // ArgumentException for it.
        var account = Find(userId) ?? throw new ResourceNotFoundException("No user with id " + userId);
        Locked(() => _all.Remove(account));
        Save();
        using var scope = Services!.CreateScope();
        foreach (var consumer in scope.ServiceProvider.GetServices<IEventConsumer<UserDeletedEventArgs>>())
        {
            await consumer.OnEvent(new UserDeletedEventArgs(account.User)).ConfigureAwait(false);
        }
    }

    private Account Add(string name)
    {
        var account = new Account
        {
            Id = Guid.NewGuid(), Name = name, InternalId = _all.Select(a => a.InternalId).DefaultIfEmpty().Max() + 1,
            Token = Guid.NewGuid().ToString("N"),
            Policy = new UserPolicy { AuthenticationProviderId = "Default", PasswordResetProviderId = "Default" }
        };
        _all.Add(account);
        return account;
    }

    private void Save() => Locked(() =>
    {
        File.WriteAllText(_file, JsonSerializer.Serialize(_all));
        return 0;
    });

    private TResult Locked<TResult>(Func<TResult> f)
    {
        lock (_all)
        {
            return f();
        }
    }

    private static UserPolicy Copy(UserPolicy p) => JsonSerializer.Deserialize<UserPolicy>(JsonSerializer.Serialize(p))!;

    public sealed class Account
    {
        private User? _user;

        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public long InternalId { get; set; }
        public string Token { get; set; } = string.Empty;
        public UserPolicy Policy { get; set; } = new();

        [System.Text.Json.Serialization.JsonIgnore]
        public User User => _user ??= new User(Name, Policy.AuthenticationProviderId, Policy.PasswordResetProviderId) { Id = Id, InternalId = InternalId };
    }
}

/// <summary>ISessionManager: one session per user and device; playing, stopping and messages.</summary>
public sealed class SessionList(ILogger<SessionList> logger)
{
    private readonly ConcurrentDictionary<string, SessionInfo> _all = new();

    public event EventHandler<PlaybackProgressEventArgs>? PlaybackStart;

    public IEnumerable<SessionInfo> Sessions => _all.Values.ToList();

    /// <summary>The caller's session starts playing an item, and PlaybackStart is raised.</summary>
    public SessionInfo Play(User user, string deviceId, Guid itemId)
    {
        var session = _all.GetOrAdd(user.Id.ToString("N") + "|" + deviceId, _ => new SessionInfo(StandIn<ISessionManager>.For(this), NullLogger.Instance)
        {
            Id = Guid.NewGuid().ToString("N"), UserId = user.Id, UserName = user.Username, DeviceId = deviceId, Client = "stand-in"
        });
        session.NowPlayingItem = new BaseItemDto { Id = itemId };
        PlaybackStart?.Invoke(this, new PlaybackProgressEventArgs { Session = session, DeviceId = deviceId, Users = [user], MediaInfo = session.NowPlayingItem });
        return session;
    }

    public Task SendPlaystateCommand(string? controllingSessionId, string sessionId, PlaystateRequest command, CancellationToken cancellationToken)
    {
        var session = _all.Values.FirstOrDefault(s => s.Id == sessionId) ?? throw new ResourceNotFoundException("Session " + sessionId + " not found");
        // Stop clears the item at once here; Jellyfin only forwards the command to the client's
        // session, and the item goes when the client reports playback stopped.
        if (command.Command == PlaystateCommand.Stop)
        {
            session.NowPlayingItem = null;
        }

        return Task.CompletedTask;
    }

    public Task SendMessageCommand(string? controllingSessionId, string sessionId, MessageCommand command, CancellationToken cancellationToken)
    {
        // The message is only logged here; Jellyfin delivers it to the client's session.
        logger.LogInformation("Message to session {SessionId}: {Header}: {Text}", sessionId, command.Header, command.Text);
        return Task.CompletedTask;
    }
}

/// <summary>IQuickConnect: codes made by Initiate, which AuthorizeRequest approves for a user.</summary>
public sealed class QuickConnect
{
    private readonly ConcurrentDictionary<string, QuickConnectResult> _requests = new();

    /// <summary>
    /// Fixed to true here; Jellyfin reads it from the server configuration and refuses requests
    /// when it is off.
    /// </summary>
    public bool IsEnabled => true;

    public QuickConnectResult Initiate(string deviceId)
    {
        var code = Random.Shared.Next(0, 1_000_000).ToString("D6");
        return _requests[code] = new QuickConnectResult(Guid.NewGuid().ToString("N"), code, DateTime.UtcNow, deviceId, "stand-in", "stand-in", "1.0");
    }

    public Task<bool> AuthorizeRequest(Guid userId, string code)
    {
        var request = _requests.GetValueOrDefault(code) ?? throw new ResourceNotFoundException("Unable to find request with provided code");
        // The approving user is not recorded here, unlike Jellyfin, which stores the user id on
        // the request for the later sign-in.
        request.Authenticated = true;
        return Task.FromResult(true);
    }
}

/// <summary>IActivityManager: the entries CreateAsync received.</summary>
public sealed class Activity
{
    public ConcurrentQueue<ActivityLog> Entries { get; } = new();

    public Task CreateAsync(ActivityLog entry)
    {
        // No EntryCreated event is raised here, unlike Jellyfin's activity manager.
        entry.DateCreated = DateTime.UtcNow;
        Entries.Enqueue(entry);
        return Task.CompletedTask;
    }
}

/// <summary>IServerConfigurationManager: the server configuration, with the UICulture setting.</summary>
public sealed class ServerConfig(string uiCulture)
{
    public ServerConfiguration Configuration { get; } = new() { UICulture = uiCulture };
}

/// <summary>IAuthorizationContext: the user of the token in the request, as Jellyfin reads it.</summary>
public sealed class AuthContext(Users users)
{
    public Task<AuthorizationInfo> GetAuthorizationInfo(HttpContext requestContext)
    {
        var token = JellyfinHost.Token(requestContext.Request);
        var user = users.ByToken(token)?.User;
        // Only the token, user, authentication flag and device id are set; the client, device name
        // and version from the authorization header stay unset.
        return Task.FromResult(new AuthorizationInfo
        {
            Token = token, User = user, IsAuthenticated = user is not null, DeviceId = JellyfinHost.DeviceId(requestContext.Request)
        });
    }
}
