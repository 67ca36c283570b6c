/*
 * Exercises four billing rules against offsets from the current UTC time. It covers pay-link
 * tokens issued and checked under a secret, webhook signature headers checked against body and
 * timestamp, and access decisions for past-due, exempt and manually suspended subscribers. The
 * last test covers renewal reminder timing.
 */
using System.Text;
using Cashier.Billing;
using Cashier.Stripe;
using Xunit;

namespace Cashier.Tests.Rules;

public sealed class RuleTests
{
    /// <summary>
    /// Fixed user id that a valid token must hand back unchanged from Verify.
    /// </summary>
    private const string User = "0123456789abcdef0123456789abcdef";

    [Fact]
    public void PayLink_VerifiesForItsUser_AndFailsExpiredChangedOrUnderAnotherSecret()
    {
        var now = DateTimeOffset.UtcNow;
        var token = PayLinks.Issue("secret", User, now.AddDays(7));

        Assert.Equal(User, PayLinks.Verify("secret", token, now));
        // The token expires at now plus 7 days, so checking it at now plus 8 days is past expiry
        // and must give null.
        Assert.Null(PayLinks.Verify("secret", token, now.AddDays(8)));
        // Replaces the last character with a different one ('A' becomes 'B', anything else becomes
        // 'A'), so the token always differs by exactly one character.
        Assert.Null(PayLinks.Verify("secret", token[..^1] + (token[^1] == 'A' ? 'B' : 'A'), now));
        Assert.Null(PayLinks.Verify("other", token, now));
    }

    [Fact]
    public void WebhookSignature_AcceptsItsHeader_AndRejectsChangedBodyOrOldTimestamp()
    {
        var body = Encoding.UTF8.GetBytes("{\"id\":\"evt_1\"}");
        var now = DateTimeOffset.UtcNow;
        var header = WebhookSignature.Header("whsec_x", now.ToUnixTimeSeconds(), body);

        Assert.True(WebhookSignature.Verify(header, body, "whsec_x", now));
        Assert.False(WebhookSignature.Verify(header, Encoding.UTF8.GetBytes("{\"id\":\"evt_2\"}"), "whsec_x", now));
        // The signed timestamp is six minutes old at this check, which Verify must treat as too
        // old.
        Assert.False(WebhookSignature.Verify(header, body, "whsec_x", now.AddMinutes(6)));
    }

    [Fact]
    public void Access_PastDueKeepsGraceThenSuspends_AndExemptWinsOverManualSuspend()
    {
        var now = DateTimeOffset.UtcNow;
        var grace = TimeSpan.FromDays(3);
        var late = new Subscriber { Status = "past_due", PastDueSince = now.AddDays(-2) };

        // Past due since 2 days ago with 3 days of grace: at now only 2 days have passed, so
        // access stays in Grace.
        Assert.Equal(AccessDecision.Grace, AccessDecision.Decide(late, grace, now));
        // Two days later the subscriber is 4 days past due, beyond the 3-day grace.
        Assert.Equal(AccessDecision.Suspended, AccessDecision.Decide(late, grace, now.AddDays(2)));
        // Both flags are set, and Exempt must win over ManualSuspend.
        Assert.Equal(AccessDecision.Exempt, AccessDecision.Decide(new Subscriber { Exempt = true, ManualSuspend = true }, grace, now));
    }

    [Fact]
    public void Reminder_DueInsideTheWindowOnly_AndOncePerPeriodEnd()
    {
        var now = DateTimeOffset.UtcNow;
        var sub = new Subscriber { Status = "active", Email = "a@example.org", CurrentPeriodEnd = now.AddDays(2) };

        // The period ends in 2 days, inside a 3-day window but outside a 1-day one.
        Assert.True(CustomerMail.ReminderDue(sub, 3, now));
        Assert.False(CustomerMail.ReminderDue(sub, 1, now));
        // Recording the reminder for this period end must stop a second reminder for the same end.
        sub.ReminderSentFor = sub.CurrentPeriodEnd;
        Assert.False(CustomerMail.ReminderDue(sub, 3, now));
    }
}
