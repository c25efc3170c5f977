namespace ZalveRex.Services;

/// <summary>
/// One line of a stock receipt going up to the API: a medicine, how many came
/// in, and what each one cost the supplier.
/// </summary>
/// <param name="SellingPrice">
/// The new shelf price, or null to keep the medicine's current one. Left out when
/// the user never visited the price cell on this line.
/// </param>
/// <param name="BatchNumber">The purchase-level number here arrives already cascaded onto this line.</param>
/// <param name="ExpiryDate">The purchase-level date here arrives already cascaded onto this line.</param>
public sealed record PurchaseLineRequestDto(
    Guid ProductId,
    decimal Quantity,
    decimal UnitCost,
    decimal? SellingPrice = null,
    string? BatchNumber = null,
    DateOnly? ExpiryDate = null);

/// <param name="Number">
/// The per-shop number, readable off the paper invoice. The id beside it on the
/// wire is what actually travels; this is what people type and say.
/// </param>
/// <param name="ShopName">Filled in for a manager's cross-shop list; null when viewing one shop.</param>
public sealed record PurchaseSummaryDto(
    Guid Id,
    long Number,
    Guid SupplierId,
    string SupplierName,
    DateTimeOffset PurchaseDate,
    string? Reference,
    decimal Total,
    decimal Paid,
    decimal Balance,
    string PaymentStatus,
    string? ShopName = null)
{
    /// <summary>The date in local terms, for filtering; the API already filters the same way.</summary>
    public DateTime LocalDate => PurchaseDate.ToLocalTime().Date;

    /// <summary>The purchase history's list row — supplier, date, #number, and what was owed on it.</summary>
    public string DisplayText =>
        $"{SupplierName}  {PurchaseDate.ToLocalTime():dd-MM-yyyy}  #{Number}"
        // A pharmacist's own reference, when they typed one.
        + (string.IsNullOrEmpty(Reference) ? "" : "  ref " + Reference)
        + $"   K {Total:N2}"
        + (Balance > 0 ? $"  (owes K {Balance:N2})" : "  (paid)");
}

/// <summary>
/// A medicine bought from a supplier, for the two strips at the foot of the
/// purchase screen. Just a name to tap and add to the order: no quantity, because
/// "often" and "running low" have no quantity of their own.
/// </summary>
public sealed record OftenBoughtDto(
    Guid ProductId,
    long? ProductNumber,
    string Name,
    int TimesBought,
    decimal LastUnitCost,
    decimal SellingPrice)
{
    /// <summary>The tooltip under the chip — names what "often" was measured over.</summary>
    public string ToolTipText =>
        $"Bought {TimesBought} {(TimesBought == 1 ? "time" : "times")} from this supplier in the last 12 months; last price K {LastUnitCost:N2}. Click to add one.";
}

/// <param name="Suggested">What the API says to order: back up to the reorder level. Never negative.</param>
/// <param name="SoldPerWeek">The sales rate it is based on — why this medicine is on the list at all.</param>
/// <param name="LastUnitCost">Null when this shop has never bought it; the chip then offers a price-prompt add.</param>
public sealed record RunningLowDto(
    Guid ProductId,
    long? ProductNumber,
    string Name,
    decimal OnHand,
    decimal ReorderLevel,
    decimal Suggested,
    decimal SoldPerWeek,
    decimal? LastUnitCost,
    decimal SellingPrice);
