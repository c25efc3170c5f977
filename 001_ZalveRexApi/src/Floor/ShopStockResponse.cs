namespace ZalveRex.Api.Floor;

/// <summary>The on-hand stock of one item in one shop, or a single <i>null</i>-shop row when stock
/// is not counted per shop.</summary>
public sealed record ShopStockResponse(Guid? ShopId, string? Shop, decimal OnHand);
