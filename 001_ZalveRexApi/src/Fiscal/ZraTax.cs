namespace ZalveRex.Api.Fiscal;

/// <summary>The taxation-type codes the device understands.
///
/// <para>Each tax letter maps to the suffix the device uses for it and its rate per cent.</para>
/// </summary>
public static class ZraTax
{
    /// <summary>tax letter → suffix and rate.</summary>
    private static readonly Dictionary<string, (string Suffix, decimal RatePercent)> Types =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["A"] = ("A", 16m),
            ["B"] = ("B", 16m),
            ["C1"] = ("C1", 0m),
            ["C2"] = ("C2", 0m),
            ["C3"] = ("C3", 0m),
            ["D"] = ("D", 0m),
            ["E"] = ("E", 0m),
            ["RVAT"] = ("Rvat", 16m),
            ["TOT"] = ("Tot", 0m),
        };

    /// <summary>The letters the POS may offer.</summary>
    public static IReadOnlyCollection<string> Codes => Types.Keys;

    /// <summary>True when <paramref name="code"/> is a letter the device understands.</summary>
    public static bool IsSupported(string? code) => code is not null && Types.ContainsKey(code);

    /// <summary>The suffix the device uses for the tax letter.</summary>
    public static string Suffix(string code) => Types[code].Suffix;

    /// <summary>
    /// Split an amount into its tax-exclusive value and the tax embedded in it.
    ///
    /// <para>The two add back to the inclusive total, because the tax is derived by subtraction.
    /// The exclusive value is rounded to four places, away from zero.</para>
    /// </summary>
    public static (decimal TaxableAmount, decimal TaxAmount) Split(decimal inclusive, string code) =>
        Types[code].RatePercent is 0m
            ? (inclusive, 0m)
            : (decimal.Round(inclusive * 100m / (100m + Types[code].RatePercent), 4, MidpointRounding.AwayFromZero),
                inclusive - decimal.Round(inclusive * 100m / (100m + Types[code].RatePercent), 4, MidpointRounding.AwayFromZero));

    /// <summary>The per-type tax rates declared in a document header.</summary>
    public static readonly (string Type, decimal RatePercent)[] HeaderRates =
    [
        ("A", 16), ("B", 16), ("C1", 0), ("C2", 0), ("C3", 0), ("D", 0),
        ("Rvat", 16), ("E", 0), ("F", 10), ("Ipl1", 5), ("Ipl2", 0),
        ("Tl", 1.5m), ("Ecm", 5), ("Exeeg", 3), ("Tot", 0),
    ];
}
