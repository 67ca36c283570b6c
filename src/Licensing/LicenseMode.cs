namespace Cashier.Licensing;

/// <summary>
/// Where a subscriber stands with the plugin.
/// </summary>
public enum LicenseMode
{
    /// <summary>
    /// No licence state recorded for the subscriber.
    /// </summary>
    None,
    Pending,
    Trial,
    Active,
    PastDue,
    Limited,
    Locked,
}
