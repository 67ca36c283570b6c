namespace Cashier.Licensing;

/// <summary>Consimțământ pentru trimitere automată de loguri (opt-in).</summary>
public sealed class PostPluginLogConsent
{
    /// <summary>
    /// True turns on automatic log sending; it is off until set.
    /// </summary>
    public bool Enabled { get; set; }
}
