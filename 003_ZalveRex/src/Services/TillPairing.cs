namespace ZalveRex.Services;

/// <summary>What a till knows about its server.</summary>
public sealed record TillPairing(
    string BaseUrl,               // https://192.168.1.10:5180
    string CertificateSha256,     // the server's certificate fingerprint
    string TillKey,
    string TillName,
    string BusinessName,
    string? ServerName = null);
