using System;

namespace ZalveRex.Api.Inventory;

/// <summary>
/// Wire shape for one catalog row in an inventory stock list.
/// </summary>
public sealed record InventoryItemResponse(
    Guid ProductId,
    string Sku,
    string Name,
    string CategoryName,
    string PartNumber,
    bool IsActive,
    decimal OnHand,
    decimal? ReorderLevel);
