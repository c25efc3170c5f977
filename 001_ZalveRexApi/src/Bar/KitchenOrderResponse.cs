/*
 * Immutable records that carry a kitchen order with its lines, plus a request to change an order's
 * status.
 */
namespace ZalveRex.Api.Bar;

public sealed record KitchenLineResponse(
    string ProductName, decimal Quantity, string? Choices, string? Note);

/// <summary>
/// CollectedBy and TabId come last with null defaults, so a caller can build the record without
/// supplying them.
/// </summary>
public sealed record KitchenOrderResponse(
    Guid Id,
    long Number,
    string Kind,
    string Title,
    string? CustomerName,
    string? Phone,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ReadyAt,
    DateTimeOffset? ServedAt,
    int? Round,
    string? CreatedBy,
    IReadOnlyList<KitchenLineResponse> Lines,
    string? CollectedBy = null,
    Guid? TabId = null);

public sealed record KitchenStatusRequest(string Status);
