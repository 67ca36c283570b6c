using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Cashier.Stripe;

/// <summary>
/// Checks and produces Stripe-Signature headers for event notifications.
/// </summary>
public static class WebhookSignature
{
    /// <summary>Toleranta implicita, acelasi prag ca stripe-node & Stripe API client.</summary>
    public static readonly TimeSpan DefaultTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Stripe-Signature e de forma <c>t=1700000000,v1=semnatura1,v1=semnatura2,v0=deprecated</c>.
    /// Putem avea mai multe v1 cat timp cheia e rotata (ex: dashboard + CLI). Acceptam orice v1
    /// care se potriveste — se opreste la prima potrivire.
    /// </summary>
    public static bool Verify(
        string header,
        ReadOnlySpan<byte> payload,
        string secret,
        DateTimeOffset now,
        TimeSpan? tolerance = null)
    {
        // An empty secret could otherwise yield a valid-looking HMAC, so it is rejected outright.
        if (string.IsNullOrEmpty(header) || string.IsNullOrEmpty(secret))
        {
            return false;
        }

        long? timestamp = null;

        var signatures = new List<byte[]>();

        foreach (var part in header.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');

            // Parts with no '=' or with an empty key are skipped rather than failing the whole
            // header.
            if (eq <= 0)
            {
                continue;
            }

            var key = part[..eq].Trim();

            var value = part[(eq + 1)..].Trim();

            // NumberStyles.None rejects signs and whitespace; if "t" appears twice, the last valid
            // one wins.
            if (key == "t" && long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var t))
            {
                timestamp = t;
            }
            else if (key == "v1" && value.Length == 64)
            {
                try
                {
                    // Malformed hex is dropped silently so one bad entry does not invalidate the
                    // other v1 values.
                    signatures.Add(Convert.FromHexString(value));
                }
                catch (FormatException)
                {
                    // nop
                }
            }
        }

        if (timestamp is null || signatures.Count == 0)
        {
            return false;
        }

        var ts = timestamp.Value;

        // A timestamp past the last representable date is far outside any window.
        if (ts > DateTimeOffset.MaxValue.ToUnixTimeSeconds())
        {
            return false;
        }

        // Duration() makes the window symmetric: a timestamp 5 minutes in the future is rejected
        // just like one 5 minutes old.
        var age = now - DateTimeOffset.FromUnixTimeSeconds(ts);

        if (age.Duration() > (tolerance ?? DefaultTolerance))
        {
            return false;
        }

        var expected = Compute(secret, ts, payload);

        // The fixed-time comparison avoids leaking, through timing, how many leading bytes
        // matched.
        return signatures.Any(s => CryptographicOperations.FixedTimeEquals(s, expected));
    }

    /// <summary>Calculeaza HMAC-SHA256 cu secretul peste timestamp si corp; operatiunile de test vin cu aceeasi formula.</summary>
    public static byte[] Compute(string secret, long timestamp, ReadOnlySpan<byte> payload)
    {
        // "<ts>." + payload, concatenat fara alt separator.
        var prefix = Encoding.UTF8.GetBytes(timestamp.ToString(CultureInfo.InvariantCulture) + ".");

        // For t=1700000000 the signed bytes are "1700000000." followed directly by the raw body.
        var signed = new byte[prefix.Length + payload.Length];
        prefix.CopyTo(signed, 0);
        payload.CopyTo(signed.AsSpan(prefix.Length));

        return HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), signed);
    }

    /// <summary>Antetul <c>Stripe-Signature</c> pentru acelasi timestamp si corp.</summary>
    public static string Header(string secret, long timestamp, ReadOnlySpan<byte> payload)
        => "t=" + timestamp.ToString(CultureInfo.InvariantCulture)
           + ",v1=" + Convert.ToHexString(Compute(secret, timestamp, payload)).ToLowerInvariant();
}
