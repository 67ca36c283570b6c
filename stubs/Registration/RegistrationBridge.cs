using System.Collections.Concurrent;

namespace Registration.Integration;

/// <summary>
/// Stand-in for the optional Registration plugin's bridge, which Cashier's RegistrationLink finds by
/// reflection: sign-ups wait until activated, and mails and admin notices are written as files into
/// <see cref="Outbox"/>.
/// </summary>
public static class RegistrationBridge
{
    public static readonly int Version = 1;

    /// <summary>Set by Cashier: called with each new account; a link means "wait for payment", null means go on.</summary>
    public static Func<IReadOnlyDictionary<string, string>, string?>? AfterAccountCreated;

    private static readonly ConcurrentDictionary<string, Account> Accounts = new();

    /// <summary>Folder the mails and admin notices are written to (set by the host).</summary>
    public static string Outbox { get; set; } = Path.Combine(Path.GetTempPath(), "registration-outbox");

    public static bool IsRunning() => true;

    /// <summary>A sign-up: the account waits; Cashier's answer is kept, and with none it is active at once.</summary>
    public static string? Register(string userId, string username, string email, string language)
    {
        var account = new Account(new Dictionary<string, string>
        {
            ["userId"] = userId, ["username"] = username, ["email"] = email, ["language"] = language
        });
        Accounts[userId] = account;
        account.Link = AfterAccountCreated?.Invoke(account.Fields);
        if (account.Link is null)
        {
            Activate(userId, "Registration");
        }

        return account.Link;
    }

    /// <summary>Null once activated; "not_found" or "not_waiting" otherwise.</summary>
    public static string? Activate(string? userId, string by)
    {
        if (userId is null || !Accounts.TryGetValue(userId, out var account))
        {
            return "not_found";
        }

        if (account.ActivatedBy is not null)
        {
            return "not_waiting";
        }

        account.ActivatedBy = by;
        return null;
    }

    /// <summary>This stand-in's sign-up holds no Quick Connect codes, so there is none to approve.</summary>
    public static bool AuthorizeQuickConnect(string userId) => false;

    public static IReadOnlyDictionary<string, string>? FindByUser(string userId)
        => Accounts.TryGetValue(userId, out var account) ? account.Fields : null;

    public static async Task<bool> SendEmailAsync(string to, string subject, string body)
    {
        await WriteAsync("mail", $"To: {to}\nSubject: {subject}\n\n{body}").ConfigureAwait(false);
        return true;
    }

    public static void NotifyAdmin(string title, string text)
        => WriteAsync("admin", $"{title}\n\n{text}").GetAwaiter().GetResult();

    private static Task WriteAsync(string kind, string text)
    {
        Directory.CreateDirectory(Outbox);
        return File.WriteAllTextAsync(Path.Combine(Outbox, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{kind}-{Guid.NewGuid():N}.txt"), text);
    }

    private sealed class Account(IReadOnlyDictionary<string, string> fields)
    {
        public IReadOnlyDictionary<string, string> Fields { get; } = fields;
        public string? Link { get; set; }
        public string? ActivatedBy { get; set; }
    }
}
