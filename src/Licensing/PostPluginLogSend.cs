namespace Cashier.Licensing;

/// <summary>Trimitere manuală de loguri de diagnostic, cu o notă opțională.</summary>
public sealed class PostPluginLogSend
{
    /// <summary>
    /// Optional; null is passed through to the sender.
    /// </summary>
    public string? Note { get; set; }
}
