/*
 * Wires subscription billing into the Jellyfin server as a hosted service. On start it builds a
 * BillingManager, publishes it and the host through static properties, subscribes to user-update
 * and playback-start events, tries to connect the registration link in the background, and starts
 * a one-minute timer. Each tick reconnects the registration link when needed and reconciles on a
 * configurable interval, with a full pass at most every six hours. Playback starts are checked
 * against the subscriber's device allowance, and the new stream is stopped with a message when the
 * user is over the limit. Stopping cancels the shared token, disposes the timer, detaches the
 * handlers and disconnects the registration link, while UserDeletedConsumer forwards account
 * deletions through the static Instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cashier.Integration;
using Cashier.Licensing;
using Jellyfin.Data.Events;
using Jellyfin.Data.Events.Users;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.QuickConnect;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Activity;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using static Cashier.Localization.L;

namespace Cashier.Billing;

public sealed class CashierHost : IHostedService, IDisposable
{
    /// <summary>
    /// Minimum gap between full reconciliations. _lastFull only moves forward after a full pass
    /// that returns neither "skipped" nor an "error…" result, so a failed full pass is retried at
    /// the next due tick.
    /// </summary>
    private static readonly TimeSpan FullRefreshEvery = TimeSpan.FromHours(6);

    /// <summary>
    /// Cancelled in Dispose. It ends the connect loop's delay and is also passed to reconciliation
    /// and to user deletion.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Maps a session id to the time the stream limit stopped it. Entries older than one minute are
    /// pruned on each over-limit playback start, so one session is stopped at most once a minute.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _recentlyStopped = new();

    private readonly IUserManager _users;
    private readonly ISessionManager _sessions;
    private readonly IServerApplicationHost _appHost;
    private readonly IActivityManager _activity;
    private readonly IQuickConnect _quickConnect;
    private readonly IServerConfigurationManager _serverConfig;
    private readonly ILogger _logger;
    /// <summary>
    /// Created in Run. It first fires after 20 seconds, then every minute.
    /// </summary>
    private Timer? _timer;
    /// <summary>
    /// A 0/1 flag swapped with Interlocked.Exchange, so an overlapping timer callback skips its
    /// turn instead of running TickAsync at the same time as another.
    /// </summary>
    private int _running;
    /// <summary>
    /// Tick counter. Reconciliation runs when the count is a multiple of the clamped interval; with
    /// 15 that is ticks 0, 15, 30, so the first tick reconciles at once.
    /// </summary>
    private int _minutes;
    /// <summary>
    /// MinValue makes the first reconciliation a full one.
    /// </summary>
    private DateTimeOffset _lastFull = DateTimeOffset.MinValue;

    public CashierHost(
        IUserManager users,
        ISessionManager sessions,
        IServerApplicationHost appHost,
        IActivityManager activity,
        IServerConfigurationManager serverConfig,
        ILoggerFactory loggerFactory,
        IQuickConnect quickConnect)
    {
        _users = users;
        _sessions = sessions;
        _appHost = appHost;
        _activity = activity;
        _quickConnect = quickConnect;
        _serverConfig = serverConfig;
        _logger = loggerFactory.CreateLogger("Cashier");
    }

    /// <summary>
    /// Static so that code created outside this host, such as UserDeletedConsumer, can reach the
    /// manager and the host. Both are null until Run has executed.
    /// </summary>
    public static BillingManager? Manager { get; private set; }
    public static CashierHost? Instance { get; private set; }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Run executes synchronously, so its exceptions (for example the plugin not being loaded)
        // surface from StartAsync.
        Run();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    // ------------------------------------------------------------------ pornire

    private void Run()
    {
        // The culture is read through a delegate on each use, so later changes to the server's UI
        // culture take effect.
        Cashier.Localization.L.Culture = () => _serverConfig.Configuration?.UICulture;

        var plugin = Plugin.Instance
            ?? throw new InvalidOperationException("Plugin-ul nu este incarcat.");

        Secrets.Init(plugin.StoreDirectory);

        var manager = new BillingManager(
            _appHost.SystemId,
            new SubscriptionStore(plugin.StoreDirectory),
            new PolicyApplier(_users, _logger),
            new RegistrationLink(),
            _logger);

        manager.AdminNotified += OnAdminNotified;
        manager.QuickConnectService = _quickConnect;

        // Published before the event handlers are attached and the timer starts. The handlers also
        // return early while Manager is null.
        Instance = this;
        Manager = manager;

        _users.OnUserUpdated += OnPolicyUpdated;
        _sessions.PlaybackStart += OnPlaybackStart;

        // Fire-and-forget, so server start does not wait for the registration link.
        _ = Task.Run(() => ConnectSoonAsync(manager));

        // The returned task is discarded; TickAsync catches and logs its own exceptions.
        _timer = new Timer(state => _ = TickAsync(),
            null, TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(1));

        _logger.LogInformation("Cashier pornit (server {0})", _appHost.SystemId);
    }

    private async Task ConnectSoonAsync(BillingManager manager)
    {
        // Up to 90 attempts two seconds apart, about three minutes. The loop ends early on
        // shutdown, once the link is ready, on success, or on any exception; after that the timer
        // tick keeps retrying.
        for (var i = 0; i < 90 && !_shutdown.IsCancellationRequested && !manager.Registration.IsReady; i++)
        {
            try
            {
                if (manager.Registration.TryConnect(manager.OnAccountCreated))
                {
                    _logger.LogInformation("Cashier: legătura cu Înregistrare: {0}", manager.Registration.State);
                    break;
                }

                // Uses the shutdown token, so Dispose cuts the wait short through the
                // OperationCanceledException caught below.
                await Task.Delay(TimeSpan.FromSeconds(2), _shutdown.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Cashier: legătura cu Înregistrare a eșuat");
                break;
            }
        }
    }

    // --------------------------------------------------------- reconciliere

    private async Task TickAsync()
    {
        // Exchange stores 1 and returns the previous value. A callback that arrives while a tick
        // is still running sees 1 and leaves.
        if (Interlocked.Exchange(ref _running, 1) == 1 || Manager is not { } m)
        {
            return;
        }

        try
        {
            // While the link is not ready, the state is logged only when a retry changes it, which
            // avoids a log line every minute. A ready link that has stopped running is reconnected
            // silently.
            if (!m.Registration.IsReady)
            {
                var before = m.Registration.State;
                m.Registration.TryConnect(m.OnAccountCreated);
                if (before != m.Registration.State)
                {
                    _logger.LogInformation("Cashier: legătura cu Înregistrare: {0}", m.Registration.State);
                }
            }
            else if (!m.Registration.IsRunning())
            {
                m.Registration.TryConnect(m.OnAccountCreated);
            }

            // The setting is clamped to 5–240 minutes, so zero or negative values become 5 and the
            // modulo below never divides by zero.
            var every = Math.Clamp(BillingManager.Settings.ReconcileMinutes, 5, 240);
            if (_minutes++ % every == 0)
            {
                // Full when more than six hours have passed since the last successful full pass.
                var full = DateTimeOffset.UtcNow - _lastFull > FullRefreshEvery;
                var result = await m.ReconcileAsync(full, _shutdown.Token).ConfigureAwait(false);
                if (full && result != "skipped" && !result.StartsWith("error", StringComparison.Ordinal))
                {
                    _lastFull = DateTimeOffset.UtcNow;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cashier: tic eșuat");
        }
        finally
        {
            // Reset in finally, so a failed tick does not block every later tick.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    // ------------------------------------------------------------ evenimente

    private void OnPolicyUpdated(object? sender, GenericEventArgs<User> e)
    {
        var user = e.Argument;
        // IsOwnUpdate filters out policy writes made by PolicyApplier itself. Without it, the
        // plugin's own suspend and activate writes would trigger OnPolicyChanged again.
        if (user is null || Manager is not { } manager || manager.Policy.IsOwnUpdate(user))
        {
            return;
        }

        // Amanam putin.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            // Ids use the "N" format: 32 hex digits with no hyphens.
            manager.OnPolicyChanged(user.Id.ToString("N"));
        });
    }

    /// <summary>
    /// Called by UserDeletedConsumer. The deletion task is not awaited.
    /// </summary>
    public void OnUserDeleted(User user)
    {
        BillingManager? manager = Manager;
        if (manager is not null)
        {
            _ = manager.OnUserDeletedAsync(user.Id.ToString("N"), user.Username, _shutdown.Token);
        }
    }

    private void OnPlaybackStart(object? sender, PlaybackProgressEventArgs e)
    {
        // No enforcement when the setting is off, an external guard is active, the license is not
        // full, there is no manager, or the session has no user.
        if (!BillingManager.Settings.EnforceStreamLimit
            || CashierBridge.ExternalGuard
            || !LicenseGate.AllowsFull
            || Manager is not { } manager
            || e.Session is null || e.Session.UserId == Guid.Empty)
        {
            return;
        }

        var userId = e.Session.UserId.ToString("N");
        var sub = manager.Store.Read(d => SubscriptionStore.Find(d, userId));
        // Unknown and exempt users, and plans with zero or negative devices, are not limited.
        if (sub is null || sub.Exempt || sub.Devices <= 0)
        {
            return;
        }

        // Counts every session of this user with something playing, including the one that just
        // started. With Devices 2 and three sessions playing, 3 > 2, so the new stream is stopped.
        var playing = _sessions.Sessions
            .Where(s => s.NowPlayingItem is not null && s.UserId == e.Session.UserId)
            .ToList();

        if (playing.Count <= sub.Devices)
        {
            return;
        }

        foreach (var key in _recentlyStopped.Where(x => DateTimeOffset.UtcNow - x.Value > TimeSpan.FromMinutes(1))
                     .Select(x => x.Key).ToList())
        {
            _recentlyStopped.TryRemove(key, out _);
        }

        // Nu oprim aceeași sesiune de două ori într-un minut.
        if (!_recentlyStopped.TryAdd(e.Session.Id, DateTimeOffset.UtcNow))
        {
            return;
        }

        _logger.LogWarning("Cashier: {0} redă pe {1} dispozitive, planul permite {2}; opresc redarea nouă",
            sub.Username, playing.Count, sub.Devices);

        // Only the session that just started playback is stopped, not the older ones. Errors are
        // logged inside StopPlaybackAsync.
        _ = StopPlaybackAsync(e.Session.Id, sub.Devices);
    }

    private async Task StopPlaybackAsync(string sessionId, int devices)
    {
        try
        {
            // Sends Stop first, then a 15-second message naming the allowed number of streams. If
            // the stop throws, the message is not sent and the error is logged.
            await _sessions.SendPlaystateCommand(
                null, sessionId,
                new MediaBrowser.Model.Session.PlaystateRequest { Command = MediaBrowser.Model.Session.PlaystateCommand.Stop },
                CancellationToken.None).ConfigureAwait(false);

            await _sessions.SendMessageCommand(null, sessionId,
                new MediaBrowser.Model.Session.MessageCommand
                {
                    Header = T("Limita abonamentului", "Subscription limit"),
                    Text = T(
                        $"Abonamentul tău permite {devices} redări în același timp. Oprește redarea pe alt dispozitiv sau alege un plan mai mare.",
                        $"Your subscription allows {devices} streams at the same time. Stop playback on another device or choose a bigger plan."),
                    TimeoutMs = 15000
                }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cashier: nu am putut opri sesiunea {0}", sessionId);
        }
    }

    private void OnAdminNotified(string title, string text)
    {
        // Jurnalul de activitate al Jellyfin (Dashboard → Activity).
        try
        {
            // Blocks on the activity-log write. A failure there is logged and does not prevent the
            // notification going to the registration link below.
            _activity.CreateAsync(new ActivityLog(title, "Cashier", Guid.Empty)
            {
                Overview = text,
                ShortOverview = text.Length > 120 ? text[..117] + "..." : text,
                LogSeverity = Microsoft.Extensions.Logging.LogLevel.Information
            }).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cashier: nu am putut scrie în jurnalul de activitate");
        }

        Manager?.Registration.NotifyAdmin(title, text);
    }

    // ------------------------------------------------------------- dispose

    public void Dispose()
    {
        // Cancels first, so the connect loop and in-flight work see shutdown before the timer is
        // disposed and the handlers are detached.
        _shutdown.Cancel();
        _timer?.Dispose();
        _users.OnUserUpdated -= OnPolicyUpdated;
        _sessions.PlaybackStart -= OnPlaybackStart;
        Manager?.Registration.Disconnect();
    }

}

/// <summary>Ștergerea din Jellyfin șterge și legătura.</summary>
public sealed class UserDeletedConsumer : IEventConsumer<UserDeletedEventArgs>
{
    public Task OnEvent(UserDeletedEventArgs eventArgs)
    {
        if (eventArgs.Argument is { } user)
        {
            // Before the host has started, Instance is null and the deletion is ignored.
            CashierHost.Instance?.OnUserDeleted(user);
        }

        return Task.CompletedTask;
    }
}
