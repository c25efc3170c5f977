using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;
using ZalveRex.Api.Taxes;

namespace ZalveRex.Api.Sales;

/// <summary>One line of a sale worked out against its product.</summary>
public sealed record PricedLine(
    decimal Quantity,
    decimal UnitPrice,
    decimal Gross,
    decimal Discount,
    decimal LineTotal,
    string? TaxName,
    decimal TaxRate,
    decimal TaxAmount);

public static class LinePricing
{
    /// <summary>
    /// Prices one line of a sale against its product: the gross, the
    /// permitted discount, and the tax already inside the total.
    /// <paramref name="unitPrice"/> overrides the product's price and
    /// <paramref name="chargeTax"/> turns the tax off. Returns an error
    /// message instead of a line when the product allows no discount or the
    /// discount is over the product's limit.
    /// </summary>
    public static (PricedLine? Line, string? Error) Price(
        Product product, decimal quantity, decimal discount,
        decimal? unitPrice = null, bool chargeTax = true)
    {
        // An override price replaces the product's price for both the gross and the discount
        // limit.
        var price = unitPrice ?? product.UnitPrice;
        // Gross is rounded once, before the discount limit is worked out from it.
        var gross = Money.Round(quantity * price);

        if (discount > 0)
        {
            var limit = product.MaxDiscountPercent;
            // A positive discount needs a positive limit; a null or zero limit means the product
            // takes no discount.
            if (limit is null or <= 0)
            {
                return (null, $"No discount is set for \"{product.Name}\".");
            }

            // The limit is a percentage of the rounded gross. A gross of 250.00 with a 10% limit
            // allows at most 25.00.
            var maxDiscount = Money.Round(gross * limit.Value / 100);
            if (discount > maxDiscount)
            {
                return (null,
                    $"The discount on \"{product.Name}\" is more than its {limit.Value:0.##}% limit (K {maxDiscount:N2}).");
            }
        }

        // Tax is taken from inside the discounted total, not added on top, so LineTotal is what
        // the customer pays.
        var total = gross - discount;
        var tax = chargeTax ? product.TaxCategory : null;
        // With chargeTax off or no tax category, the rate is 0 and TaxName is null.
        var rate = tax?.RatePercent ?? 0;

        return (new PricedLine(quantity, price, gross, discount, total,
            tax?.Name, rate, TaxMath.TaxIncluded(total, rate)), null);
    }
}
