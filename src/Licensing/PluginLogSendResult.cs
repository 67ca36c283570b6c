using System;

namespace Cashier.Licensing;

/// <summary>Răspunsul trimiterii de loguri: statusul și starea curentă a consimțământului.</summary>
public sealed class PluginLogSendResult
{
    /// <summary>
    /// For consent this is always "ok"; for a send it is the status returned by the sender.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public bool AutoSendLogs { get; set; }
    public DateTimeOffset? LastLogUploadAt { get; set; }
}
