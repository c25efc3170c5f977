namespace ZalveRex.Api.Sales;

/// <summary>
/// The return-reason code set. A credit note stores the CODE (e.g. "01") as its <c>ReasonCode</c>;
/// this class maps a code back to its human label for the receipt/display.
/// </summary>
public static class ReturnReasons
{
    /// <summary>Code → label.</summary>
    public static readonly IReadOnlyList<(string Code, string Name)> All =
    [
        ("01", "Wrong product"),
        ("02", "Wrong price"),
        ("03", "Damaged goods"),
        ("04", "Wrong customer invoiced"),
        ("05", "Duplicated invoice"),
        ("06", "Excess supplies"),
        ("07", "Other (say why in the note)")
    ];

    /// <summary>The label for a code, or null for an unknown code.</summary>
    public static string? NameOf(string? code) =>
        All.FirstOrDefault(r => r.Code == code).Name;
}
