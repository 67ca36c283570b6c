using System;
using System.Collections.Generic;

namespace Cashier.Billing;

/// <summary>
/// Starea unui utilizator Jellyfin, așa cum e văzută de plugin. Statusul Stripe
/// este sursa, <see cref="Access"/> + <see cref="ManualSuspend"/> sunt ce au aplicat la server.
/// </summary>
public sealed class Subscriber
{
    public string UserId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? CustomerId { get; set; }
    public string? SubscriptionId { get; set; }

    public string? PlanId { get; set; }
    public string? PriceId { get; set; }
    public int Devices { get; set; }
    public string? Interval { get; set; }

    /// <summary>
    /// Defaults mean a newly created record counts as having no subscription and no access until
    /// billing state is applied.
    /// </summary>
    public string Status { get; set; } = "none";
    public string Access { get; set; } = "suspended";

    public DateTimeOffset? CurrentPeriodEnd { get; set; }
    public DateTimeOffset? TrialEnd { get; set; }
    public bool CancelAtPeriodEnd { get; set; }
    public DateTimeOffset? PastDueSince { get; set; }

    /// <summary>Exceptat: nu se taxează.</summary>
    public bool Exempt { get; set; }

    /// <summary>Suspendat de administrator, indiferent de facturare.</summary>
    public bool ManualSuspend { get; set; }

    /// <summary>Cont creat de Cashier prin Înregistrare.</summary>
    public bool FromRegistration { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>Dacă a existat măcar o dată într-o stare cu trial.</summary>
    public bool TrialUsed { get; set; }

    /// <summary>Codul Quick Connect al utilizatorului.</summary>
    public string? QuickConnectCode { get; set; }

    /// <summary>Ultima eroare de autorizare Quick Connect.</summary>
    public string? QuickConnectError { get; set; }

    /// <summary>End-period-ul pentru care a plecat deja e-mailul de reamintire (o singură dată per perioadă).</summary>
    public DateTimeOffset? ReminderSentFor { get; set; }

    public DateTimeOffset? SuspendedAt { get; set; }
}

/// <summary>O plată (factură) înregistrată de plugin.</summary>
public sealed class Payment
{
    public string InvoiceId { get; set; } = string.Empty;
    public string? Username { get; set; }
    public string UserId { get; set; } = string.Empty;
    /// <summary>
    /// Amount is in minor units, like Plan.Amount; 999 in "eur" is 9.99.
    /// </summary>
    public long Amount { get; set; }
    public string Currency { get; set; } = "eur";
    public string Outcome { get; set; } = "paid";
    public string? HostedInvoiceUrl { get; set; }
    public DateTimeOffset At { get; set; }
}

/// <summary>Un eveniment din jurnalul de activitate.</summary>
public sealed class JournalEntry
{
    public DateTimeOffset At { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string? UserId { get; set; }
    public string? Username { get; set; }
}

/// <summary>Ceea ce se păstrează pe disc.</summary>
public sealed class StoreData
{
    public int Version { get; set; } = 1;
    public string? LastEventId { get; set; }
    public DateTimeOffset? LastReconcileAt { get; set; }
    public DateTimeOffset? LastWebhookAt { get; set; }
    public string? LastReconcileError { get; set; }
    public List<Subscriber> Subscribers { get; set; } = new();
    public List<Payment> Payments { get; set; } = new();
    public List<JournalEntry> Journal { get; set; } = new();

    /// <summary>Evenimente Stripe deja aplicate (deduplicare explicită).</summary>
    public Dictionary<string, DateTimeOffset> ProcessedEvents { get; set; } = new();
}
