using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace ZalveRex.Api.Sales;

// Short-lived single-use codes that pair a mobile barcode scanner to the
// cashier's open POS tab. Single-use is per code, so a code leaked after one
// scan can't be replayed.
public sealed class PhonePairingCodes
{
    // 6 chars, unambiguous alphabet (no I/O/0/1): ~30 bits, enough given the
    // 10-minute lifetime.
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Codes expire this long after Create; Redeem compares against UtcNow at call time.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    // Normalized code -> expiry. Process-local on purpose: a process restart
    // just means the page renews its code and an in-flight phone fails once
    // and recovers.
    private readonly ConcurrentDictionary<string, DateTimeOffset> _codes = new();

    public (string Code, DateTimeOffset ExpiresAt) Create()
    {
        // Sweep expired codes opportunistically.
        foreach (var stale in _codes.Where(c => c.Value <= DateTimeOffset.UtcNow).ToList())
            _codes.TryRemove(stale.Key, out _);

        // Each character is drawn separately with a uniform cryptographic pick over the 31-letter
        // alphabet, so 31^6, about 887 million, codes are possible. A collision overwrites the
        // earlier entry's expiry.
        var code = string.Concat(Enumerable.Range(0, 6)
            .Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]));
        var expiresAt = DateTimeOffset.UtcNow + Lifetime;
        _codes[code] = expiresAt;
        return (code, expiresAt);
    }

    // Single-use: the code is consumed on first redemption attempt that finds
    // it, even when it has already expired. Returns false when unknown or
    // expired.
    public bool Redeem(string? code)
    {
        // Separators and case are dropped before lookup, so "abc-234" matches the stored "ABC234";
        // a null code becomes empty and fails the length check.
        var normalized = new string((code ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        // TryRemove runs before the expiry test, so an expired code is still deleted by this call
        // rather than left for the sweep.
        return normalized.Length == 6 && _codes.TryRemove(normalized, out var expiresAt) && expiresAt > DateTimeOffset.UtcNow;
    }
}
