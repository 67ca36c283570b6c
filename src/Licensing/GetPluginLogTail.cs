namespace Cashier.Licensing;

/// <summary>Coda jurnalului plugin-ului (ultimul fișier de jurnal Jellyfin, filtrat pe ce e al plugin-ului).</summary>
public sealed class GetPluginLogTail
{
    /// <summary>
    /// Clamped to 20–5000 by the controller.
    /// </summary>
    public int Lines { get; set; } = 400;
}
