/*
 * Flattens a Stripe subscription object into the fields the plugin uses. These are its id and
 * status, the customer and price, the Jellyfin user and server ids from metadata, the period and
 * trial ends, and a cancellation flag. The price and period end come from the first subscription
 * item.
 */
using System;
using System.Text.Json;

namespace Cashier.Stripe;

/// <summary>Subscrierea așa cum vine din Stripe; din ea luăm id-ul utilizatorului Jellyfin.</summary>
public sealed class StripeSubscription
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// "none" stands in when the JSON has no status.
    /// </summary>
    public string Status { get; set; } = "none";
    public string? CustomerId { get; set; }
    public string? PriceId { get; set; }
    public string? UserId { get; set; }
    public string? ServerId { get; set; }
    public DateTimeOffset? CurrentPeriodEnd { get; set; }
    public DateTimeOffset? TrialEnd { get; set; }
    public bool CancelAtPeriodEnd { get; set; }

    public static StripeSubscription Parse(JsonElement s)
    {
        // item stays a default JsonElement when items.data is missing or empty, so the price and
        // item-level period end are read from that empty element.
        JsonElement item = default;
        var data = StripeClient.Obj(StripeClient.Obj(s, "items"), "data");
        if (data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0)
        {
            item = data[0];
        }

        var metadata = StripeClient.Obj(s, "metadata");

        // The item's current_period_end is tried before the top-level one. CancelAtPeriodEnd is
        // true when cancel_at_period_end is set or when any cancel_at value is present, so a
        // cancellation scheduled for a fixed date also counts.
        return new StripeSubscription
        {
            Id = StripeClient.Str(s, "id") ?? string.Empty,
            Status = StripeClient.Str(s, "status") ?? "none",
            CustomerId = StripeClient.Id(s, "customer"),
            PriceId = StripeClient.Id(item, "price"),
            UserId = StripeClient.Str(metadata, "jellyfin_user_id"),
            ServerId = StripeClient.Str(metadata, "jellyfin_server_id"),

            // current_period_end a fost mutat pe elementul abonamentului cu Stripe-Version 2025-03-31.basil;
            // altfel îl citim de pe obiectul de nivel superior.
            CurrentPeriodEnd = StripeClient.Time(item, "current_period_end") ?? StripeClient.Time(s, "current_period_end"),
            TrialEnd = StripeClient.Time(s, "trial_end"),
            CancelAtPeriodEnd = StripeClient.Bool(s, "cancel_at_period_end") || StripeClient.Long(s, "cancel_at") is not null
        };
    }
}
