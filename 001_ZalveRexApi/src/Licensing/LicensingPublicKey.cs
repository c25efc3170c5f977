namespace ZalveRex.Api.Licensing;

/// <summary>
/// The ECDSA P-256 public key that activation validates licence signatures against.
///
/// Format: PEM-encoded SubjectPublicKeyInfo ("SPKI") - the universal "public key"
/// format, and what <see cref="System.Security.Cryptography.ECDsa.ImportFromPem"/> reads.
/// </summary>
public static class LicensingPublicKey
{
    /// <summary>
    /// Only the public half lives here; signatures checked against it come from the holder of the
    /// matching private key, and changing it invalidates every issued licence.
    /// </summary>
    public const string Pem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE42Ml4pONLOBmceCeEEBKQrnb1Zvd
        S4pLqDiG1MplsOslemGEHgkhQlv7X4pKpJMXGhuIpno2Sr4jMxjvEqqncw==
        -----END PUBLIC KEY-----
        """;
}
