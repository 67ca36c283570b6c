namespace Cashier.Billing;

/// <summary>
/// Un plan al serviciului: intervalul + numărul de ecrane, la prețul din config.
/// Planurile reale există în Stripe și sunt identificate prin <see cref="StripePriceId"/>.
/// </summary>
public sealed class Plan
{
    public string Id { get; set; } = string.Empty;           // ex. month-3
    public string Interval { get; set; } = "month";          // month | year
    public int Devices { get; set; } = 1;
    public long Amount { get; set; }                          // unități minore
    public bool Active { get; set; } = true;

    /// <summary>Prețul corespunzător din Stripe ("price_…"), null dacă planul e doar local.</summary>
    public string? StripePriceId { get; set; }

    /// <summary>Suma oficială Stripe, citită la sincronizare.</summary>
    public long StripeAmount { get; set; }

    /// <summary>Moneda oficială Stripe în ISO lower-case.</summary>
    public string? StripeCurrency { get; set; }

    /// <summary>
    /// With interval "year" and 2 devices this gives "year-2".
    /// </summary>
    public static string MakeId(string interval, int devices) => $"{interval}-{devices}";
}
