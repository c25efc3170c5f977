namespace ZalveRex.Api.Fiscal;

/// <summary>
/// Code-class values for the fiscal device's picklists, named once.
/// </summary>
public static class FiscalCodeClass
{
    /// <summary>The tax type code.</summary>
    public const string TaxType = "04";

    /// <summary>The quantity unit code.</summary>
    public const string QuantityUnit = "10";

    /// <summary>The packaging unit code.</summary>
    public const string PackagingUnit = "17";
}
