using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Cashier.Licensing;

/// <summary>
/// Starts licensing with the server: builds the <see cref="LicenseClient"/>, hands it to
/// <see cref="LicenseGate"/>, and keeps the licence fresh on a one-minute timer (check, claim,
/// auto-update, automatic log send).
/// </summary>
public sealed class LicenseEntryPoint : IHostedService, IDisposable
{
    private readonly IServerApplicationHost _appHost;
    private readonly IApplicationPaths _paths;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _shutdown = new();
    private Timer? _timer;
    private int _running;
    private string? _updateTried;
    private DateTimeOffset _logsTried = DateTimeOffset.MinValue;

    public LicenseEntryPoint(IServerApplicationHost appHost, IApplicationPaths paths, ILoggerFactory loggerFactory)
    {
        _appHost = appHost;
        _paths = paths;
        _logger = loggerFactory.CreateLogger("Cashier");
    }

    public static LicenseEntryPoint? Instance { get; private set; }

    public LicenseClient Client { get; private set; } = null!;

    /// <summary>The <c>autoUpdate</c> flag of the plugin's meta.json beside its assembly; null where there is none.</summary>
    public bool? AutoUpdate
    {
        get
        {
            string? folder = Path.GetDirectoryName(Plugin.Instance?.AssemblyFilePath);

            try
            {
                string meta = Path.Combine(folder ?? string.Empty, "meta.json");
                return folder is not null && File.Exists(meta) ? (bool?)JsonNode.Parse(File.ReadAllText(meta))?["autoUpdate"] : null;
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
            {
                return null;
            }
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Plugin plugin = Plugin.Instance
            ?? throw new InvalidOperationException(Localization.L.T("Plugin-ul nu este încărcat.", "The plugin is not loaded."));

        Client = new LicenseClient(plugin.DataFolderPath, _appHost.SystemId, _paths.PluginsPath);
        LicenseGate.Client = Client;
        Instance = this;

        _timer = new Timer(_ => _ = TickAsync(), null, TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(1));
        _logger.LogInformation("Cashier: licență {0}", Client.Mode);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;

        if (!_shutdown.IsCancellationRequested)
        {
            _shutdown.Cancel();
        }
    }

    /// <summary>
    /// Posts the plugin's lines of the newest Jellyfin log to <c>v1/logs</c>: "sent", "refused",
    /// "failed" or "no_log".
    /// </summary>
    public async Task<string> SendLogsAsync(string reason, string? note)
    {
        FileInfo? log = LogsController.CurrentLog(_paths);

        if (log is null)
        {
            return "no_log";
        }

        string text = string.Join('\n', LogsController.ReadShared(log).Where(LogsController.IsOurs));
        JsonObject? answer = await Client.PostAsync("logs", _shutdown.Token,
            ("reason", reason), ("note", note), ("file", log.Name), ("log", text)).ConfigureAwait(false);

        if (answer is null)
        {
            return "failed";
        }

        if (!LicenseClient.Succeeded(answer))
        {
            return "refused";
        }

        Client.State.LastLogUploadAt = DateTimeOffset.UtcNow;
        Client.Save();
        return "sent";
    }

    private async Task TickAsync()
    {
        // One upkeep at a time; a tick that finds one running is skipped.
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            return;
        }

        try
        {
            CancellationToken ct = _shutdown.Token;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            LicenseState state = Client.State;

            if (!string.IsNullOrEmpty(state.LicenseKey)
                && (state.LastCheckAt is not { } checkedAt || now - checkedAt > TimeSpan.FromSeconds(state.FreshForSeconds)))
            {
                await Client.ManualCheckAsync(ct).ConfigureAwait(false);
            }

            if (!string.IsNullOrEmpty(Client.State.ClaimToken))
            {
                await Client.ClaimAsync(ct).ConfigureAwait(false);
            }

            // Each newer version is tried once a run; Jellyfin loads it at its next start. meta.json is
            // read only when there is such a version.
            if (Client.UpdateAllowed && _updateTried != Client.State.LatestVersion && AutoUpdate == true)
            {
                _updateTried = Client.State.LatestVersion;
                _logger.LogInformation("Cashier: actualizare la {0}: {1}", _updateTried, await Client.UpdateAsync(ct).ConfigureAwait(false));
            }

            // At most one automatic send a day, whether or not the last one got through.
            DateTimeOffset last = Client.State.LastLogUploadAt is { } uploaded && uploaded > _logsTried ? uploaded : _logsTried;

            if (Client.State.AutoSendLogs && now - last > TimeSpan.FromDays(1))
            {
                _logsTried = now;
                await SendLogsAsync("auto", null).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cashier: întreținerea licenței a eșuat");
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }
}
