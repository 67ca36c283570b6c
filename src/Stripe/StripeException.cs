/*
 * Exception for an error returned by the Stripe API, carrying the HTTP status and the optional
 * error type and code. StripeBilling's handlers filter on Code.
 */
using System;

namespace Cashier.Stripe;

/// <summary>Eroare întoarsă de API-ul Stripe.</summary>
public sealed class StripeException(
    System.Net.HttpStatusCode status,
    string? type,
    string? code,
    string message) : Exception(message)
{
    public System.Net.HttpStatusCode Status { get; } = status;
    public string? Type { get; } = type;
    public string? Code { get; } = code;
}
