namespace ZalveRex.Api.Licensing;

/// <summary>Licence keys as typed by the owner, e.g. "PKS-7KQ2-M9XD-4TVA-H3PE".</summary>
public static class LicenceKeys
{
    /// <summary>Upper case, with spaces dropped, as the key is stored and sent.</summary>
    public static string Normalize(string key) =>
        string.Concat((key ?? "").Where(c => !char.IsWhiteSpace(c))).ToUpperInvariant();

    /// <summary>The last four characters, to show which key is stored without showing it.</summary>
    public static string Hint(string key) => key.Length <= 4 ? key : key[^4..];
}
