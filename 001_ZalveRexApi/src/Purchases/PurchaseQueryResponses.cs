namespace ZalveRex.Api.Purchases;

// Supplier purchase summary row. Paid and Balance are the amounts paid
// and still owed on the bill; PaymentStatus describes the bill's
// payment state.
public sealed record PurchaseSummaryResponse(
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
    string ShopName);

// "Last cost" for a product+shop. Two separate prices:
// - SupplierUnitCost/SupplierDate — the most recent unit cost from the
//   given supplier.
// - AnyUnitCost/AnySupplierName/AnyDate — the most recent unit cost
//   from any supplier.
public sealed record LastCostResponse(
    decimal? SupplierUnitCost,
    DateTimeOffset? SupplierDate,
    decimal? AnyUnitCost,
    string? AnySupplierName,
    DateTimeOffset? AnyDate);

// Buying price comparison row for one supplier.
// LastUnitCost — this supplier's most recent purchase price.
// LastPurchaseDate and LastPurchaseNumber refer to that same bill.
// LowestUnitCost/TimesBought cover this supplier's purchase history.
public sealed record BuyingPriceResponse(
    Guid SupplierId,
    string SupplierName,
    decimal LastUnitCost,
    DateTimeOffset LastPurchaseDate,
    long LastPurchaseNumber,
    decimal LowestUnitCost,
    int TimesBought);
