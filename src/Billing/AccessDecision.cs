using System;

namespace Cashier.Billing;

/// <summary>
/// The access decision of a subscriber, isolated from storage and DI: from status, manual overrides and
/// the time, the answer is Active / Grace / Suspended / Exempt.
/// </summary>
public static class AccessDecision
{
    public const string Active = "active";
    public const string Grace = "grace";
    public const string Suspended = "suspended";
    public const string Exempt = "exempt";

    /// <summary>
    /// The exemption wins over everything, then a manual suspension; <c>past_due</c> keeps access (Grace)
    /// only while less than <paramref name="grace"/> has passed since <c>PastDueSince</c>.
    /// </summary>
    public static string Decide(Subscriber s, TimeSpan grace, DateTimeOffset now)
    {
        if (s.Exempt)
        {
            return Exempt;
        }

        if (s.ManualSuspend)
        {
            return Suspended;
        }

        // Status strings are matched exactly and case-sensitively. Unknown statuses suspend
        // access.
        switch (s.Status)
        {
            case Active:
            case "trialing":
                return Active;

            case "past_due":
                // With a 3-day grace and past_due for 2 days the result is Grace; at 3 days or
                // more it is Suspended. Without PastDueSince the result is always Suspended.
                return s.PastDueSince is { } since && now - since < grace ? Grace : Suspended;

            default:
                return Suspended;
        }
    }

    /// <summary>The access states that let the user in: active, grace and exempt.</summary>
    public static bool Allows(string access) => access is Active or Grace or Exempt;
}
