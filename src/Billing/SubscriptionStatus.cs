namespace Cashier.Billing;

/// <summary>
/// The subscription statuses, kept as the wire strings rather than a closed enum
/// because they come out of <c>Subscription.status</c>, and a status added later
/// must not refuse to parse.
/// </summary>
public static class SubscriptionStatus
{
    /// <summary>The plugin has no Stripe record for this subscriber at all. Not a
    /// value Stripe ever sends.</summary>
    public const string None = "none";

    /// <summary>First invoice not yet paid; that payment may still complete.</summary>
    public const string Incomplete = "incomplete";

    /// <summary>First invoice was never paid and Stripe gave up.</summary>
    public const string IncompleteExpired = "incomplete_expired";

    /// <summary>Inside the configured trial.</summary>
    public const string Trialing = "trialing";

    /// <summary>Paid and current.</summary>
    public const string Active = "active";

    /// <summary>A renewal payment is overdue; Stripe may still recover it.</summary>
    public const string PastDue = "past_due";

    /// <summary>Retries and the grace period ended while the subscription still
    /// exists.</summary>
    public const string Unpaid = "unpaid";

    /// <summary>Terminal: Stripe will never bill this subscriber again.</summary>
    public const string Canceled = "canceled";

    /// <summary>Paused collection (trial ended without a card).</summary>
    public const string Paused = "paused";
}
