namespace Cashier.Licensing;

/// <summary>Coda de jurnal pentru admin: fișierul (din jurnalul Jellyfin), totalul liniilor plugin-ului și textul.</summary>
public sealed class PluginLogTail
{
    /// <summary>
    /// "—" when no Jellyfin log was found; TotalLines is then 0.
    /// </summary>
    public string File { get; set; } = string.Empty;
    public int TotalLines { get; set; }
    public string Text { get; set; } = string.Empty;
}
