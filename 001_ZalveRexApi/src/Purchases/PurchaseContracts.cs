/*
 * Declares immutable record types for purchase data: a save request that holds its lines, and two
 * product summaries that carry stock, cost and price figures.
 */
namespace ZalveRex.Api.Purchases;

/// <summary>
/// Product, quantity and unit cost are nullable, so a value left out can be told apart from zero;
/// the last three parameters can be left out.
/// </summary>
public sealed record PurchaseLineRequest(
    Guid? ProductId,
    decimal? Quantity,
    decimal? UnitCost,
    decimal? SellingPrice = null,
    string BatchNumber = null,
    DateOnly? ExpiryDate = null);

public sealed record OftenBoughtResponse(Guid ProductId, long? ProductNumber, string Name,
    int TimesBought, decimal LastUnitCost, decimal SellingPrice);

public sealed record RunningLowResponse(Guid ProductId, long? ProductNumber, string Name, decimal OnHand,
    decimal ReorderLevel, decimal Suggested, decimal SoldPerWeek, decimal? LastUnitCost,
    decimal SellingPrice);

public sealed record SavePurchaseRequest(
    Guid? SupplierId,
    DateTimeOffset? PurchaseDate,
    string Reference,
    string Note,
    IReadOnlyList<PurchaseLineRequest> Lines,
    uint? Version = null);
