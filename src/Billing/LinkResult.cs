namespace Cashier.Billing;

/// <summary>Result of opening a payment: the payment link or an error, without an exception.</summary>
public sealed class LinkResult
{
    public string? Url { get; set; }
    public string? Error { get; set; }

    /// <summary>
    /// Url stays null on failure, so callers check Error.
    /// </summary>
    public static LinkResult Fail(string error) => new LinkResult { Error = error };
}
