namespace ZalveRex.Api.Taxes;

/// <summary>
/// Tax sums for prices that already include tax.
/// </summary>
public static class TaxMath
{
    // The tax already inside an amount that includes tax at the given rate, rounded to two decimals
    // with halves away from zero. A zero rate charges nothing.
    public static decimal TaxIncluded(decimal inclusiveAmount, decimal ratePercent) =>
        ratePercent <= 0
            ? 0
            : decimal.Round(inclusiveAmount * ratePercent / (100 + ratePercent), 2, MidpointRounding.AwayFromZero);
}
