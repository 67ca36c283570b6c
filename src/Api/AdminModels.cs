/*
 * Plain data classes whose properties only store values: six empty request types, requests
 * carrying secrets, a reconcile flag or a subscriber action, and the status, result and
 * subscriber-list shapes. Non-nullable strings and lists start as empty values, so a fresh
 * instance holds no nulls there.
 */
using System;
using System.Collections.Generic;
using Cashier.Billing;

namespace Cashier.Api;

public sealed class GetAdminStatus { }

public sealed class SyncCatalog { }

public sealed class ConfigureWebhook { }

public sealed class GetSubscribers { }

public sealed class GetPayments { }

public sealed class GetJournal { }

/// <summary>
/// Null keeps the stored value.
/// </summary>
public sealed class SaveSecrets
{
    public string? StripeSecretKey { get; set; }

    public string? StripeWebhookSecret { get; set; }

    public string? StripeApiBase { get; set; }
}

public sealed class Reconcile
{
    /// <summary>
    /// Defaults to false, so a reconcile request that leaves this unset asks for an ordinary pass
    /// rather than a full one.
    /// </summary>
    public bool Full { get; set; }
}

public sealed class SubscriberAction
{
    /// <summary>
    /// Starts as an empty string rather than null, so an object that never sets it still carries a
    /// non-null value.
    /// </summary>
    public string Action { get; set; } = string.Empty;

    public string UserId { get; set; } = string.Empty;
}

public sealed class AdminStatus
{
    public bool Licensed { get; set; }

    public string LicenseReason { get; set; } = string.Empty;

    public string ServerId { get; set; } = string.Empty;

    public string StripeKey { get; set; } = string.Empty;

    public bool TestMode { get; set; }

    public bool WebhookSecretSet { get; set; }

    public string? WebhookEndpointId { get; set; }

    public string WebhookUrl { get; set; } = string.Empty;

    public string? AccountId { get; set; }

    public string? ProductId { get; set; }

    public string? PortalConfigurationId { get; set; }

    public DateTimeOffset? LastWebhookAt { get; set; }

    public DateTimeOffset? LastReconcileAt { get; set; }

    public string? LastReconcileError { get; set; }

    public string Registration { get; set; } = string.Empty;

    public string? Closed { get; set; }

    public int Active { get; set; }

    public int Suspended { get; set; }

    /// <summary>
    /// In the currency's minor unit, yearly plans counted as a twelfth.
    /// </summary>
    public long MonthlyRevenue { get; set; }
}

public sealed class AdminResult
{
    public bool Ok { get; set; }

    public string Message { get; set; } = string.Empty;

    public string? Url { get; set; }
}

public sealed class SubscribersView
{
    /// <summary>
    /// Both lists start empty, so code that builds or reads a fresh view can add to or loop over
    /// them without a null check.
    /// </summary>
    public List<SubscriberView> Subscribers { get; set; } = new();

    public List<UserChoice> Others { get; set; } = new();
}

public sealed class SubscriberView
{
    /// <summary>
    /// Starts as a new empty Subscriber, so a fresh view never holds a null record.
    /// </summary>
    public Subscriber Data { get; set; } = new();

    public bool UserMissing { get; set; }

    public bool Disabled { get; set; }

    public string? PlanLabel { get; set; }
}

public sealed class UserChoice
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
}
