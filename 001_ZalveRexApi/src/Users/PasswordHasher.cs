using System.Security.Cryptography;

namespace ZalveRex.Api.Users;

/// <summary>
/// Passwords: salted PBKDF2-SHA256, stored as "pbkdf2$iterations$salt$hash" (fits varchar(200)).
/// Tokens: random, stored only as their SHA-256 hex (fits varchar(64)).
/// </summary>
public static class PasswordHasher
{
    private const int Iterations = 210_000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        // The iteration count is stored with each hash, so hashes made with another count still
        // verify. The 16-byte salt encodes to 24 base64 characters and the 32-byte hash to 44.
        return $"pbkdf2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string password, string stored)
    {
        var parts = (stored ?? "").Split('$');
        if (parts.Length != 4 || parts[0] != "pbkdf2" || !int.TryParse(parts[1], out var iterations) || iterations <= 0)
            return false;
        try
        {
            var salt = Convert.FromBase64String(parts[2]);
            var expected = Convert.FromBase64String(parts[3]);
            // The output length comes from the stored hash, so a stored hash of any length is
            // checked in full.
            var actual = Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, iterations, HashAlgorithmName.SHA256, expected.Length);
            // The comparison does not stop at the first differing byte.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>A new random token (given to the caller once) and the hash to store.</summary>
    public static (string Token, string Hash) NewToken()
    {
        // 32 random bytes give 43 URL-safe characters once the padding is trimmed.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return (token, HashToken(token));
    }

    public static string HashToken(string token) =>
        Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)));
}
