using System;

namespace ZalveRex.Api.Inventory;

/// <summary>
/// Wire shape for one stock-ledger entry.
/// </summary>
public sealed record StockMovementResponse(
    Guid Id,
    string Type,
    string ReasonName,
    decimal Quantity,
    string Reason,
    Guid? SaleId,
    DateTimeOffset CreatedAt);
