using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Cashier.Integration;

/// <summary>
/// Optional link to the Registration plugin, found by reflection: Cashier runs alone, and when
/// Registration is loaded the two work together through its bridge type.
/// <para/>
/// No compile-time reference: the bridge is looked up by name in the loaded assemblies, and only a
/// <c>Func&lt;IReadOnlyDictionary&lt;string,string&gt;, string?&gt;</c> callback and primitives cross the boundary.
/// </summary>
public sealed class RegistrationLink
{
    public const string BridgeType = "Registration.Integration.RegistrationBridge";
    public const int MinBridgeVersion = 1;
    /// <summary>Minimum supported Registration version.</summary>
    public const string MinRegistrationVersion = "1.10.0";

    private Type? _bridge;

    /// <summary>True when <see cref="State"/> is "ok" (of "ok" / "old" / "missing" / "stopped").</summary>
    public bool IsReady => State == "ok";
    public string State { get; private set; } = "missing";

    /// <summary>Look for the bridge, subscribe the callback. If Registration is not there: Cashier is not affected.</summary>
    public bool TryConnect(Func<IReadOnlyDictionary<string, string>, string?> afterAccountCreated)
    {
        // The assembly name must match exactly. Only assemblies already loaded are searched, so
        // Registration loading later needs another TryConnect.
        Assembly? asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Registration");
        _bridge = asm?.GetType(BridgeType, throwOnError: false);

        if (asm is null)
        {
            State = "missing";

            return false;
        }

        // The bridge must expose a public static int Version of at least MinBridgeVersion. A
        // missing type or field counts as "old".
        if (_bridge is null || _bridge.GetField("Version", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) is not int v || v < MinBridgeVersion)
        {
            State = "old";

            return false;
        }

        // If the field is absent the callback is silently not set, yet State can still become
        // "ok".
        _bridge.GetField("AfterAccountCreated", BindingFlags.Public | BindingFlags.Static)?.SetValue(null, afterAccountCreated);
        // The callback stays subscribed even when State is "stopped".
        State = IsRunning() ? "ok" : "stopped";

        return State == "ok";
    }

    public void Disconnect()
    {
        // Clears the callback so the other plugin stops calling into this one.
        _bridge?.GetField("AfterAccountCreated", BindingFlags.Public | BindingFlags.Static)?.SetValue(null, null);
    }

    private object? Call(string name, params object?[] args)
    {
        // A missing method gives null, which the wrappers below turn into false or null.
        MethodInfo? m = _bridge?.GetMethod(name, BindingFlags.Public | BindingFlags.Static);

        if (m is null)
        {
            return null;
        }

        try
        {
            return m.Invoke(null, args);
        }
        catch (TargetInvocationException tie) when (tie.InnerException is not null)
        {
            // rethrow the bridge method's own exception
            throw tie.InnerException;
        }
    }

    public bool IsRunning()
    {
        // Any non-bool result counts as not running.
        return (Call(nameof(IsRunning)) as bool?) == true;
    }

    public string? Activate(string? userId, string by)
    {
        return Call(nameof(Activate), userId, by) as string;
    }

    public bool AuthorizeQuickConnect(string userId)
    {
        return (Call(nameof(AuthorizeQuickConnect), userId) as bool?) == true;
    }

    public IReadOnlyDictionary<string, string>? FindByUser(string userId)
    {
        return Call(nameof(FindByUser), userId) as IReadOnlyDictionary<string, string>;
    }

    public async Task<bool> SendEmailAsync(string to, string subject, string body)
    {
        // A result that is not a Task<bool> counts as not sent.
        return Call(nameof(SendEmailAsync), to, subject, body) is Task<bool> t && await t.ConfigureAwait(false);
    }

    public void NotifyAdmin(string title, string text)
    {
        try
        {
            _ = Call(nameof(NotifyAdmin), title, text);
        }
        catch (Exception)
        {
            // a failed admin notification must not break the caller
        }
    }
}
