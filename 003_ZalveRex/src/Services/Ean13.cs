namespace ZalveRex.Services;

/// <summary>
/// EAN-13 barcodes. In-store products share one fixed six-digit prefix:
/// products 000000-999999 map onto the 13-digit codes beginning with 675530.
/// </summary>
public static class Ean13
{
    public const string InStorePrefix = "675530";

    /// <summary>Builds the printed barcode for a product's six-digit code.</summary>
    public static string FromProductDigits(string sixDigits)
    {
        // Only ASCII 0-9 are accepted; char.IsDigit would also let other scripts' digits through.
        if (sixDigits.Length != 6 || !sixDigits.All(char.IsAsciiDigit))
        {
            throw new ArgumentException("Enter exactly 6 digits.", nameof(sixDigits));
        }

        var twelve = InStorePrefix + sixDigits;
        return twelve + CheckDigit(twelve);
    }

    /// <summary>Check digit for the first twelve digits of an EAN-13.</summary>
    public static int CheckDigit(string twelveDigits)
    {
        var sum = 0;
        // Weights run 1,3,1,3… from the left across the twelve digits. Example: 675530000000 sums
        // to 39, giving check digit 1.
        for (var location = 0; location < 12; location++)
        {
            // Assumes at least twelve ASCII digits; the caller has to check, as IsValid and
            // FromProductDigits do.
            var digit = twelveDigits[location] - '0';
            sum += location % 2 == 0 ? digit : digit * 3;
        }

        // The outer % 10 turns a sum already a multiple of ten into 0, not 10.
        return (10 - sum % 10) % 10;
    }

    /// <summary>
    /// The check digit is tested for any 13 digits, not only codes with the in-store prefix.
    /// </summary>
    public static bool IsValid(string code) =>
        code is not null && code.Length == 13 && code.All(char.IsAsciiDigit) &&
        CheckDigit(code[..12]) == code[12] - '0';

    /// <summary>A random six-digit in-store product number (100000-999999), for blank codes.</summary>
    public static string RandomProductDigits() =>
        Random.Shared.Next(100000, 1000000).ToString(System.Globalization.CultureInfo.InvariantCulture);
}
