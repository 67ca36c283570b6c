using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Cashier.Licensing;

/// <summary>
/// Checks the licence service's signature: ECDSA P-256 with SHA-256 over the UTF-8 of the licence
/// JSON. Only the public key is here; the private key was never kept, so nothing local can sign.
/// </summary>
public static class LicenseCrypto
{
    // SubjectPublicKeyInfo (DER, base64) of the licence service's P-256 key.
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYsdKueeUSOK0JBmt7LI+qVbLJJoQ1u/OVkkftinfd6qAojhELLvCxFIiZ9ji84A3qr+4qmWqvn26srBvZZT/4w==";

    /// <summary>
    /// The signature is base64, either r‖s (64 bytes) or DER. Malformed input gives false, never an
    /// exception.
    /// </summary>
    public static bool VerifySignature(JsonObject license, string signature)
    {
        try
        {
            byte[] sig = Convert.FromBase64String(signature);
            byte[] data = Encoding.UTF8.GetBytes(license.ToJsonString());

            using ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);

            return ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256,
                sig.Length == 64 ? DSASignatureFormat.IeeeP1363FixedFieldConcatenation : DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }
}
