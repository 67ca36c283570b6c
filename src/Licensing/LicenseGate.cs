/*
 * Static gate through which the rest of the plugin reads license state, delegating to the
 * LicenseClient held in Client. With no Client set, Mode is None and AllowsFull and IsLocked are
 * false, so Require throws and CashierBridge.IsRunning reports false. Reason turns the mode into a
 * bilingual admin message.
 */
using System;

namespace Cashier.Licensing;

/// <summary>Punctul static prin care restul plugin-ului întreabă de starea licenței.</summary>
public static class LicenseGate
{
    /// <summary>
    /// Settable only from inside the assembly; until it is set, every property below falls back to
    /// its no-license value.
    /// </summary>
    public static LicenseClient? Client { get; internal set; }

    public static LicenseMode Mode
    {
        get
        {
            return Client?.Mode ?? LicenseMode.None;
        }
    }

    public static bool AllowsFull
    {
        get
        {
            // DevUnlocked returns false, so the answer comes from the client alone, and a null
            // client means not allowed.
            return DevUnlocked || (Client?.AllowsFull ?? false);
        }
    }

    public static bool DevUnlocked
    {
        get
        {
            return false;
        }
    }

    public static bool IsLocked
    {
        get
        {
            return Client?.IsLocked ?? false;
        }
    }

    /// <summary>
    /// Call before any operation that needs full use. The exception message is Reason: with no
    /// client, Mode is None and the message asks for a key or the trial.
    /// </summary>
    public static void Require()
    {
        if (!AllowsFull)
        {
            throw new InvalidOperationException(Reason);
        }
    }

    /// <summary>Mesajul pentru admin: de ce plugin-ul nu rulează complet.</summary>
    public static string Reason
    {
        get
        {
            // In Limited mode the text depends on the client's LimitedCause. Released, server and
            // hardware each get their own text, and any other value, including null, gets the
            // expired text. Modes not listed, such as Active, give an empty string.
            return Mode switch
            {
                LicenseMode.None => Localization.L.T("Fără licență plugin-ul este oprit: introdu cheia sau pornește perioada de probă în pagina „Licență”.", "Without a license the plugin is stopped: enter your key or start the trial on the License page."),
                LicenseMode.Pending => Localization.L.T("Se așteaptă finalizarea plății.", "Waiting for the payment to complete."),
                LicenseMode.Limited => Client?.LimitedCause switch
                {
                    "released" => Localization.L.T("Licența a fost mutată pe alt server, iar plugin-ul este oprit aici. Introdu cheia din nou în pagina „Licență” ca s-o activezi pe acest server.", "This license was moved to another server and the plugin is stopped here. Enter the key again on the License page to activate it on this server."),
                    "server" or "hardware" => Localization.L.T("Licența a fost activată pe alt server sau hardware-ul s-a schimbat: plugin-ul este oprit. Introdu cheia din nou în pagina „Licență”.", "The license was activated for another server or the hardware changed: the plugin is stopped. Enter the key again on the License page."),
                    _ => Localization.L.T("Licența a expirat sau nu a putut fi verificată de peste 7 zile: plugin-ul este oprit.", "The license expired or could not be verified for more than 7 days: the plugin is stopped."),
                },
                LicenseMode.Locked => Localization.L.T("Versiune neacoperită de licență: fă rollback sau cumpără update pass-ul.", "Version not covered by the license: roll back or buy the update pass."),
                _ => string.Empty,
            };
        }
    }
}
