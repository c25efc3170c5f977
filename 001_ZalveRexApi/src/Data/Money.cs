namespace ZalveRex.Api.Data;

/// <summary>
/// Rounding and precision checks for money and weighed quantities.
/// </summary>
public static class Money
{
    /// <summary>Rounds to the cent, with the half-cent going away from zero (-0.125 → -0.13).</summary>
    public static decimal Round(decimal amount) =>
        decimal.Round(amount, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Whether a price has at most two decimal places. Used where a person is setting a
    /// price by hand and a stray third digit would silently shift the total.
    /// </summary>
    public static bool HasAtMostTwoDecimals(decimal amount) =>
        decimal.Round(amount, 2) == amount;

    /// <summary>
    /// Whether a weighed quantity has at most three decimal places — a scale reads grams.
    /// </summary>
    public static bool HasAtMostThreeDecimals(decimal quantity) =>
        decimal.Round(quantity, 3) == quantity;
}
