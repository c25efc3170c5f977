using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalveRex.Api.Licensing;

/// <summary>
/// Reads a signed licence: "&lt;payload&gt;.&lt;signature&gt;", both base64url. The payload is the
/// <see cref="LicenceDocument"/> as UTF-8 JSON; the signature is ECDSA P-256 with SHA-256 over
/// the payload bytes (IEEE P1363, or DER). Only the public key is here: this code checks, it never signs.
/// </summary>
public static class LicenceCodec
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The licence, if its signature checks out against <paramref name="pem"/>; otherwise null and why.</summary>
    public static LicenceDocument? Verify(string text, string pem, out string? error)
    {
        error = null;
        var parts = (text ?? "").Trim().Split('.');
        if (parts.Length != 2)
        {
            error = "The licence is not in the expected form.";
            return null;
        }

        try
        {
            var payload = FromBase64Url(parts[0]);
            var signature = FromBase64Url(parts[1]);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            if (ecdsa.KeySize != 256)
            {
                error = "The licensing key is not a P-256 key.";
                return null;
            }

            var format = signature.Length == 64
                ? DSASignatureFormat.IeeeP1363FixedFieldConcatenation
                : DSASignatureFormat.Rfc3279DerSequence;
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, format))
            {
                error = "The licence signature is not valid.";
                return null;
            }

            var doc = JsonSerializer.Deserialize<LicenceDocument>(payload, Json);
            if (doc is null) error = "The licence is empty.";
            return doc;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException or ArgumentException)
        {
            error = "The licence could not be read.";
            return null;
        }
    }

    private static byte[] FromBase64Url(string s)
    {
        var b64 = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
    }
}
