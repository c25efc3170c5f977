namespace ZalveRex.Api.Floor;

public sealed record FloorProductResponse(
    Guid Id,
    long ProductNumber,
    string Name,
    string Sku,
    string Barcode,
    decimal UnitPrice,
    string Category,
    bool IsService,
    bool IsActive,
    decimal OnHand,
    IReadOnlyList<ShopStockResponse> Shops,
    bool TagRequested,
    bool ShelfReported);

/// <summary>
/// Every field is nullable so a missing value reaches the handler as null rather than failing
/// binding; PhotoBase64 carries the optional photo as Base64 text.
/// </summary>
public sealed record SendFloorReportRequest(
    Guid? ProductId,
    string? Kind,
    decimal? Quantity,
    string? Note,
    string? PhotoBase64);

/// <summary>
/// Nullable members let the handler see an omitted product or count as null.
/// </summary>
public sealed record CountItemRequest(Guid? ProductId, decimal? Counted);

public sealed record SendCountRequest(IReadOnlyList<CountItemRequest> Items, string? Note);

public sealed record AnswerFloorReportRequest(string? Note, decimal? Quantity);
