using System.Linq;

namespace ZalveRex.Api.Payments;

/// <summary>
/// Turns what the cashier types into the number that is sent off, and works out
/// which network a Zambian number belongs to.
///
/// Zambian network prefixes, read from the local ten-digit form: x6 is MTN,
/// x7 is Airtel, x5 is Zamtel. The third digit is enough.
/// </summary>
public static class ZambianPhone
{
    /// <summary>
    /// The ten digits a customer puts on their own phone, eg 0971234567.
    /// Returns null when it is not a Zambian number at all, so the cashier
    /// is told at once rather than finding out from the payment company.
    /// </summary>
    public static string? Normalise(string text)
    {
        // Anything that is not a digit is dropped first, so spaces, dashes, brackets and a leading
        // plus all vanish; null or empty text ends up as no digits and comes back null.
        var digits = new string((text ?? "").Where(char.IsDigit).ToArray());

        // Someone keys the country code in because their phone saved the number that
        // way. Either form means the same thing.
        if (digits.StartsWith("260") && digits.Length == 12) digits = "0" + digits.Substring(3);
        // And the dial-in number is often typed without the nought in front.
        else if (digits.Length == 9 && (digits[0] == '7' || digits[0] == '9')) digits = "0" + digits;

        // Only 07x and 09x numbers pass. For example, "+260 97 123 4567" becomes 260971234567,
        // then 0971234567; "97 123 4567" gains the nought the same way.
        return digits.Length == 10 && digits[0] == '0' && (digits[1] == '7' || digits[1] == '9')
            ? digits
            : null;
    }

    /// <summary>Names the network from the prefix it was dialled on.</summary>
    public static string? NetworkOf(string phone) => phone.Length < 3 ? null : phone[2] switch
    {
        '6' => "MTN",
        '7' => "Airtel",
        '5' => "Zamtel",
        _   => null,
    };

    /// <summary>Turns the wording a customer is likely to use into the one name they all use.</summary>
    public static string? Network(string? text) => text?.Trim().ToLowerInvariant() switch
    {
        "mtn"    => "MTN",
        "airtel" => "Airtel",
        "zamtel" => "Zamtel",
        _        => null,
    };

    /// <summary>The same number in the form a payment company expects, without the plus.</summary>
    public static string International(string phone) => "260" + phone[1..];
}
