using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace ZalveRex.Api.Tills;

// Makes codes, and holds each for a short while before it stops working. Held in memory: a code is
// read off one screen and typed into another in under a minute, well within ten.
//
// A code is kept to four characters so a person can read it off one computer and type it into
// another; each code works once.
public sealed class PairingCodes
{
    // The capital letters and digits with the ones that look like one another left out: no 0 or O,
    // no 1, I or L. A code gets read and typed, so none can be mistaken for another.
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    /// <summary>
    /// Ten minutes is long enough to type the code in, and a code that leaks stops working quickly.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    private readonly ConcurrentDictionary<string, DateTimeOffset> _codes = new();

    // A new code, and the time it stops working.
    public (string Code, DateTimeOffset ExpiresAt) Create()
    {
        // Out by age before new ones pile up: only ever a handful at a time, so this stays cheap.
        foreach (var stale in _codes.Where(c => c.Value <= DateTimeOffset.UtcNow).ToList())
        {
            // A code that goes stale between the snapshot and the removal is just taken out.
            // TryRemove on a missing key does nothing.
            _codes.TryRemove(stale.Key, out _);
        }

        // 31 characters at 4 places gives 923,521 codes. A new code that matches a live one
        // overwrites its expiry.
        var code = new string(Enumerable.Range(0, 4)
            .Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)])
            .ToArray());
        var expiresAt = DateTimeOffset.UtcNow + Lifetime;
        _codes[code] = expiresAt;
        return (code, expiresAt);
    }

    // Takes the code off the list, so a code can pair one till and no more.
    public bool Redeem(string? fullCode)
    {
        // Everything but the letters and digits out before the comparison: the code comes with a dash
        // and the certificate check after it, and only its first four characters are the code.
        var code = new string((fullCode ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        if (code.Length < 4)
        {
            return false;
        }
        // The code is taken out even when it has expired, and that still returns false, so an
        // expired code cannot be tried again.
        return _codes.TryRemove(code[..4], out var expiresAt) && expiresAt > DateTimeOffset.UtcNow;
    }
}
