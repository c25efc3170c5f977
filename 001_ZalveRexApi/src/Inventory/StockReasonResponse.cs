using System;

namespace ZalveRex.Api.Inventory;

/// <summary>
/// Wire shape for one row of the list of inventory stock movement reasons.
/// </summary>
public sealed record StockReasonResponse(
    string Code,
    string Name,
    int Direction);

/// <summary>
/// Request to record a manual stock movement.
/// </summary>
public sealed record RecordMovementRequest(
    Guid? ProductId,
    string? ReasonCode,
    decimal? Quantity,
    string? Note);
