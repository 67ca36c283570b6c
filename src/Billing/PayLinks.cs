using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Cashier.Billing;

/// <summary>
/// Legătura prin care un client neloghat ajunge în Stripe: userId.expiry.semnătura.
/// Semnătura e HMAC-SHA256 cu secretul primit, deci nu se poate forja.
/// </summary>
public static class PayLinks
{
    public static string Issue(string secret, string userId, DateTimeOffset expires)
    {
        // Token layout is userId.unixExpirySeconds.signature, and the signature covers the first
        // two parts.
        var payload = userId + "." + expires.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        return payload + "." + Sign(secret, payload);
    }

    /// <summary>Userul pentru care e valabil link-ul, sau null dacă e invalid sau expirat.</summary>
    public static string? Verify(string secret, string? token, DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(secret))
        {
            return null;
        }

        // UserId-ul e GUID-ul fără cratime: 32 de caractere.
        var parts = token.Split('.');
        // NumberStyles.None rejects signs and whitespace, so the expiry must be plain digits.
        if (parts.Length != 3 || parts[0].Length != 32
            || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var unix))
        {
            return null;
        }

        // The comparison takes constant time. Because the signature is re-encoded before
        // comparing, the expiry is checked only after the signature matches.
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Sign(secret, parts[0] + "." + parts[1])),
                Encoding.ASCII.GetBytes(parts[2])))
        {
            return null;
        }

        return DateTimeOffset.FromUnixTimeSeconds(unix) > now ? parts[0] : null;
    }

    private static string Sign(string secret, string body)
    {
        // The prefix keeps this key separate from any other use of the same secret.
        var key = Encoding.UTF8.GetBytes("cashier-paylink:" + secret);
        var mac = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(body));
        // Only the first 24 of the 32 MAC bytes are kept, which gives 32 base64 characters.
        // Swapping '+' and '/' for '-' and '_' makes the token safe in a URL. No '=' padding
        // appears, since 24 is a multiple of 3.
        return Convert.ToBase64String(mac, 0, 24).Replace('+', '-').Replace('/', '_');
    }
}
