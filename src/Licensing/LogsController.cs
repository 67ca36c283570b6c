using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Cashier.Licensing;

/// <summary>
/// Jurnalul plugin-ului din jurnalul Jellyfin: plugin-ul nu are jurnal propriu, liniile lui se aleg
/// din jurnalul Jellyfin după <see cref="Markers"/>.
/// Fișierul se citește cu partajare completă — vezi <see cref="ReadShared"/>.
/// </summary>
[ApiController]
[Route("Cashier")]
[Authorize(Policy = "RequiresElevation")]
public sealed class LogsController : ControllerBase
{
    // Numele plugin-ului, fără spații, și namespace-ul plugin-ului
    private static readonly string[] Markers = ["Cashier", "Cashier".Replace(" ", string.Empty), typeof(Plugin).Namespace ?? "Cashier"];

    private readonly IApplicationPaths _paths;

    public LogsController(IApplicationPaths paths)
    {
        _paths = paths;
    }

    // Cel mai recent fișier de jurnal Jellyfin (embyserver*.txt sau *.log).
    internal static FileInfo? CurrentLog(IApplicationPaths paths)
    {
        // A missing log directory means no log, not an error.
        DirectoryInfo dir = new DirectoryInfo(paths.LogDirectoryPath);

        if (!dir.Exists)
        {
            return null;
        }

        // The newest file by write time across both patterns wins, so after a rotation the new
        // file is read.
        return dir
            .GetFiles("embyserver*.txt")
            .Concat(dir.GetFiles("*.log"))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Citește fișierul linie cu linie, deschis doar pentru citire și partajat <c>Read|Write|Delete</c>,
    /// ca Jellyfin să poată scrie și roti jurnalul în timpul citirii.
    /// </summary>
    internal static IEnumerable<string> ReadShared(FileInfo f)
    {
        using FileStream fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using StreamReader sr = new StreamReader(fs, Encoding.UTF8);

        string? line;
        // The file stays open until the caller finishes or disposes the enumeration.
        while ((line = sr.ReadLine()) is not null)
        {
            yield return line;
        }
    }

    // O linie e a plugin-ului dacă conține unul dintre marcheri.
    internal static bool IsOurs(string line) =>
        Markers.Any(m => line.Contains(m, StringComparison.OrdinalIgnoreCase));

    // ----- Diagnostic logs -----
    // Auto-send e opt-in (default off).

    /// <summary>"Send logs now": manual send of the diagnostic logs.</summary>
    [HttpPost("License/Logs/Send")]
    public async Task<object> PostPluginLogSend([FromBody] PostPluginLogSend request)
    {
        // A missing body is treated as a send with no note.
        request ??= new PostPluginLogSend();

        // Throws if the licensing entry point has not started yet.
        LicenseEntryPoint ep = LicenseEntryPoint.Instance
            ?? throw new InvalidOperationException(Localization.L.T("Licențierea nu a pornit.", "Licensing has not started."));

        string status = await ep.SendLogsAsync("manual", request.Note).ConfigureAwait(false);

        return new PluginLogSendResult
        {
            Status = status,
            AutoSendLogs = ep.Client.State.AutoSendLogs,
            LastLogUploadAt = ep.Client.State.LastLogUploadAt,
        };
    }

    /// <summary>Sets the auto-send consent (opt-in).</summary>
    [HttpPost("License/Logs/Consent")]
    public object PostPluginLogConsent([FromBody] PostPluginLogConsent request)
    {
        request ??= new PostPluginLogConsent();

        LicenseEntryPoint ep = LicenseEntryPoint.Instance
            ?? throw new InvalidOperationException(Localization.L.T("Licențierea nu a pornit.", "Licensing has not started."));

        // The result below echoes the stored consent as it stands after the change.
        ep.Client.SetAutoSendLogs(request.Enabled);

        return new PluginLogSendResult
        {
            Status = "ok",
            AutoSendLogs = ep.Client.State.AutoSendLogs,
            LastLogUploadAt = ep.Client.State.LastLogUploadAt,
        };
    }

    /// <summary>The plugin's log from Jellyfin's log: the last <c>Lines</c> lines that are ours (clamped to 20–5000).</summary>
    [HttpGet("License/Logs/Tail")]
    public object GetPluginLogTail([FromQuery] GetPluginLogTail request)
    {
        request ??= new GetPluginLogTail();

        FileInfo? log = CurrentLog(_paths);

        if (log is null)
        {
            return new PluginLogTail { File = "—", Text = Localization.L.T("Jurnalul Jellyfin nu a fost găsit.", "The Jellyfin log was not found.") };
        }

        // Every matching line is held in memory before taking the tail.
        List<string> ours = ReadShared(log).Where(IsOurs).ToList();
        // For example, 5 becomes 20 and 9000 becomes 5000.
        int take = Math.Clamp(request.Lines, 20, 5000);

        // With 1000 matching lines and take 400, the first 600 are skipped. Fewer lines than take
        // returns them all.
        return new PluginLogTail
        {
            File = log.Name,
            TotalLines = ours.Count,
            Text = string.Join('\n', ours.Skip(Math.Max(0, ours.Count - take))),
        };
    }

    /// <summary>The plugin's log, exported: zip/gz of the plugin's lines — or, with <c>Full</c>, the entire Jellyfin log.</summary>
    [HttpGet("License/Logs/Export")]
    public object GetPluginLogExport([FromQuery] GetPluginLogExport request)
    {
        request ??= new GetPluginLogExport();

        // Unlike Tail, a missing log is an exception here, not a placeholder.
        FileInfo log = CurrentLog(_paths) ?? throw new FileNotFoundException(Localization.L.T("Jurnalul Jellyfin nu a fost găsit.", "The Jellyfin log was not found."));

        // Fără fișiere temporare: folosim ReadShared direct.
        string header = $"# Cashier {LicenseConfig.PluginVersion} · Jellyfin log {log.Name} · exportat {DateTimeOffset.UtcNow:u} · server {LicenseGate.Client?.ServerId}\n";
        // Full reads the whole Jellyfin log, including other components' lines.
        string body = request.Full
            ? string.Join('\n', ReadShared(log))
            : string.Join('\n', ReadShared(log).Where(IsOurs));
        byte[] bytes = Encoding.UTF8.GetBytes(header + body);
        string stem = $"jf-cashier-log-{DateTime.UtcNow:yyyyMMdd-HHmmss}";

        using MemoryStream ms = new MemoryStream();

        if (string.Equals(request.Format, "gz", StringComparison.OrdinalIgnoreCase))
        {
            // The gzip stream must be disposed before ToArray so its trailer is written; leaveOpen
            // keeps the buffer usable afterwards.
            using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            {
                gz.Write(bytes);
            }

            return File(ms.ToArray(), "application/gzip", stem + ".txt.gz");
        }

        // The archive must be disposed before ToArray so the zip directory is written; leaveOpen
        // keeps the buffer alive.
        using (System.IO.Compression.ZipArchive zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
        using (Stream entry = zip.CreateEntry(stem + ".txt", System.IO.Compression.CompressionLevel.Optimal).Open())
        {
            entry.Write(bytes);
        }

        return File(ms.ToArray(), "application/zip", stem + ".zip");
    }
}
