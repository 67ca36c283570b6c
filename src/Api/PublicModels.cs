/*
 * Request and response shapes for the public payment site. PublicController binds StartCheckout,
 * OpenPortal and RequestPayLink from request bodies and builds CashierInfo, PublicPlan and
 * AccountView in GetInfo. T carries the pay link, which Identify verifies; when it is missing or
 * invalid, the caller's Jellyfin session is used instead.
 */
using System;
using System.Collections.Generic;

namespace Cashier.Api;

public sealed class GetCashierPage
{
}

public sealed class GetCashierAsset
{
    public string Name { get; set; } = string.Empty;
}

public sealed class GetCashierInfo
{
    public string? T { get; set; }
}

public sealed class StartCheckout
{
    public string? T { get; set; }
    public string? Lang { get; set; }
    /// <summary>
    /// Passed unchanged to CheckoutAsync.
    /// </summary>
    public string PlanId { get; set; } = string.Empty;
    public string? QuickConnectCode { get; set; }
}

public sealed class OpenPortal
{
    public string? T { get; set; }
    public string? Lang { get; set; }
}

public sealed class RequestPayLink
{
    /// <summary>
    /// Trimmed before use. Logins shorter than 2 or longer than 200 characters get the same empty
    /// success reply as everything else.
    /// </summary>
    public string Login { get; set; } = string.Empty;
}

public sealed class GetPayQr
{
    public string? T { get; set; }
}

public sealed class PublicPlan
{
    public string Id { get; set; } = string.Empty;
    public int Devices { get; set; }
    public string Interval { get; set; } = "month";
    /// <summary>
    /// Copied unchanged from the plan settings.
    /// </summary>
    public long Amount { get; set; }
}

public sealed class AccountView
{
    public string Username { get; set; } = string.Empty;
    public string? PlanId { get; set; }
    public int Devices { get; set; }
    public string? Interval { get; set; }
    /// <summary>
    /// GetInfo always sets Status and Access itself, using None and Exempt when the user has no
    /// subscriber row, so these defaults apply only to objects built elsewhere.
    /// </summary>
    public string Status { get; set; } = "none";
    public string Access { get; set; } = "suspended";
    public DateTimeOffset? CurrentPeriodEnd { get; set; }
    public DateTimeOffset? TrialEnd { get; set; }
    public bool CancelAtPeriodEnd { get; set; }
    public bool HasCustomer { get; set; }
    public bool TrialAvailable { get; set; }
    public string? QuickConnectError { get; set; }
}

public sealed class CashierInfo
{
    public string ServiceName { get; set; } = string.Empty;
    public string Currency { get; set; } = "eur";
    public string? Closed { get; set; }
    public int TrialDays { get; set; }
    /// <summary>
    /// Stays empty when Closed is "unavailable".
    /// </summary>
    public List<PublicPlan> Plans { get; set; } = new();
    /// <summary>
    /// Null unless the link or session names a Jellyfin user that still exists.
    /// </summary>
    public AccountView? Account { get; set; }
    public bool LinkInvalid { get; set; }
}
