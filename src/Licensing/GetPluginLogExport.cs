namespace Cashier.Licensing;

/// <summary>Exportul jurnalului pluginului: format <c>zip</c> sau <c>gz</c>; <c>Full</c> = tot logul, nu doar al plugin-ului.</summary>
public sealed class GetPluginLogExport
{
    /// <summary>
    /// Any value other than "gz" (case-insensitive) produces a zip.
    /// </summary>
    public string Format { get; set; } = "zip";
    public bool Full { get; set; }
}
