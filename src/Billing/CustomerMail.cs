/*
 * Builds the subject and body of customer billing e-mails in Romanian or English, and decides
 * whether a renewal reminder is due. Build formats the date once, picks the subject by Kind, and
 * writes a greeting and a paragraph specific to that Kind. It then adds an invoice link and a pay
 * link only for the kinds that take them. ReminderDue picks the relevant period end from the
 * subscriber's status and allows one reminder per period end.
 */
using System;
using System.Globalization;
using System.Text;

namespace Cashier.Billing;

/// <summary>
/// E-mailurile pentru client: subiectul și textul, cu legătura spre factură
/// și legătura de plată (valabilă 7 zile).
/// </summary>
public static class CustomerMail
{
    /// <summary>
    /// All fields are optional. A null Amount, Date, InvoiceUrl or PayLink drops its phrase or
    /// line, and an empty ServiceName or Username leaves a blank in the text.
    /// </summary>
    public sealed class Details
    {
        public string ServiceName { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string? Amount { get; set; }
        public DateTimeOffset? Date { get; set; }
        public string? InvoiceUrl { get; set; }
        public string? PayLink { get; set; }

        /// <summary>Câte zile mai stă contul activ după o plată eșuată (0 = accesul se suspendă până la plată).</summary>
        public int GraceDays { get; set; }
    }

    /// <summary>
    /// Reactivated is handled by the default branches, so any value outside the first four gets the
    /// reactivation wording.
    /// </summary>
    public enum Kind { Upcoming, Failed, Paid, Suspended, Reactivated }

    public static (string Subject, string Text) Build(Kind kind, Details d, bool ro)
    {
        // Converted to the server's local time and formatted day-month-year for Romanian,
        // month-day-year for English. When Date is null, when is null and the Upcoming texts
        // contain an empty gap.
        string? when = d.Date?.ToLocalTime().ToString(ro ? "d MMMM yyyy" : "MMMM d, yyyy", CultureInfo.GetCultureInfo(ro ? "ro-RO" : "en-US"));

        var subject = kind switch
        {
            Kind.Upcoming => ro ? $"{d.ServiceName}: factura următoare pe {when}" : $"{d.ServiceName}: your next invoice on {when}",
            Kind.Failed => ro ? $"{d.ServiceName}: factura nu a putut fi plătită" : $"{d.ServiceName}: your invoice could not be paid",
            Kind.Paid => ro ? $"{d.ServiceName}: factura a fost plătită" : $"{d.ServiceName}: your invoice was paid",
            Kind.Suspended => ro ? $"{d.ServiceName}: contul a fost suspendat" : $"{d.ServiceName}: your account was suspended",
            _ => ro ? $"{d.ServiceName}: contul este din nou activ" : $"{d.ServiceName}: your account is active again"
        };

        var sb = new StringBuilder();
        // The greeting is followed by a blank line.
        sb.AppendLine(ro ? $"Salut, {d.Username}!" : $"Hi {d.Username},").AppendLine();

        switch (kind)
        {
            case Kind.Upcoming:
                sb.AppendLine(ro
                    ? $"Abonamentul tău se reînnoiește pe {when}"
                    + (d.Amount is null ? "; plata se face automat cu metoda de plată salvată."
                        : $"; suma de {d.Amount} se va plăti automat cu metoda de plată salvată.")
                    : $"Your subscription renews on {when}"
                    + (d.Amount is null ? "; it will be charged automatically to your saved payment method." : $"; {d.Amount} will be charged automatically to your saved payment method."));
                sb.AppendLine(ro ? "Dacă vrei să schimbi cardul sau planul ori să anulezi, o poți face aici:" : "To change your card or plan, or to cancel, go here:");
                break;

            case Kind.Failed:
                sb.AppendLine(ro ? $"Plata facturii abonamentului nu a reușit{(d.Amount is null ? "." : $" ({d.Amount}).")}"
                    : $"The payment for your subscription invoice failed{(d.Amount is null ? "." : $" ({d.Amount}).")}");
                // With GraceDays 3 the text reads "stays active for 3 more days"; with 0 or less
                // it says access is suspended until payment.
                sb.AppendLine(d.GraceDays > 0
                    ? ro ? $"Contul rămâne activ încă {d.GraceDays} zile; dacă factura nu e plătită până atunci, accesul se suspendă (contul nu se șterge)."
                        : $"Your account stays active for {d.GraceDays} more days; if the invoice is not paid by then, access is suspended (the account is not deleted)."
                    : ro ? "Până la plata facturii accesul este suspendat (contul nu se șterge)." : "Until the invoice is paid, access is suspended (the account is not deleted).");
                sb.AppendLine(ro ? "Poți plăti factura sau schimba cardul aici:" : "You can pay the invoice or change your card here:");
                break;

            case Kind.Paid:
                sb.AppendLine(ro ? $"Am primit plata facturii{(d.Amount is null ? "" : $" ({d.Amount})")}. Mulțumim!" : $"We received the payment for your invoice{(d.Amount is null ? "" : $" ({d.Amount})")}. Thank you!");
                // The next-invoice line appears only when Date is set.
                if (when is not null) sb.AppendLine(ro ? $"Următoarea factură: {when}." : $"Next invoice: {when}.");
                break;

            case Kind.Suspended:
                sb.AppendLine(ro
                    ? "Accesul la cont a fost suspendat pentru că factura abonamentului nu a fost plătită. Contul și setările tale rămân; accesul revine imediat după plată."
                    : "Access to your account was suspended because the subscription invoice was not paid. Your account and settings are kept; access returns as soon as the invoice is paid.");
                sb.AppendLine(ro ? "Plătește factura sau alege un plan aici:" : "Pay the invoice or choose a plan here:");
                break;

            default:
                sb.AppendLine(ro ? "Factura a fost plătită și contul tău este din nou accesibil, pe toate dispozitivele." : "The invoice was paid and your account is accessible again, on all your devices.");
                break;
        }

        // The or-pattern binds as one pattern, so the null check covers all three kinds. The
        // invoice link goes to Failed, Paid and Suspended; the pay link below goes to Failed,
        // Suspended and Upcoming; Reactivated gets neither.
        if (d.InvoiceUrl is not null && kind is Kind.Failed or Kind.Paid or Kind.Suspended)
        {
            sb.AppendLine().AppendLine((ro ? "Factura: " : "Invoice: ") + d.InvoiceUrl);
        }

        if (d.PayLink is not null && kind is Kind.Failed or Kind.Suspended or Kind.Upcoming)
        {
            // Legătura e valabilă 7 zile.
            sb.AppendLine((ro ? "Abonamentul tău (link valabil 7 zile): " : "Your subscription (link valid for 7 days): ") + d.PayLink);
        }

        return (subject, sb.ToString());
    }

    /// <summary>E-mailul de reamintire merge doar pentru perioada reală, cu pragul configurat.</summary>
    public static bool ReminderDue(Subscriber s, int days, DateTimeOffset now)
    {
        // A threshold of zero or less turns reminders off. Exempt users, subscriptions cancelling
        // at period end, and users without an e-mail never get one.
        if (days <= 0 || s.Exempt || s.CancelAtPeriodEnd || string.IsNullOrEmpty(s.Email))
        {
            return false;
        }

        // Trialing uses TrialEnd, falling back to CurrentPeriodEnd; active uses CurrentPeriodEnd;
        // any other status gives null and so no reminder.
        DateTimeOffset? end = s.Status == "trialing" ? s.TrialEnd ?? s.CurrentPeriodEnd
            : s.Status == "active" ? s.CurrentPeriodEnd : null;

        // With days 3 and an end two days away, the result is true unless ReminderSentFor already
        // equals that end. It stays false for that period once the end is stored there, until a
        // new period end appears.
        return end is { } e && e > now && e - now <= TimeSpan.FromDays(days)
            && s.ReminderSentFor != e;   // o singură dată per perioadă
    }
}
