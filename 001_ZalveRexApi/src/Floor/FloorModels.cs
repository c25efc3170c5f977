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

/// <summary>
/// One shop-floor report as sent to clients. Difference is set only for a count; Value is the
/// stock value the report applies (or would apply), negative for a loss.
/// </summary>
public sealed record FloorReportResponse(
    Guid Id,
    Guid ProductId,
    string ProductName,
    string Kind,
    decimal? Quantity,
    decimal? SystemQuantity,
    decimal? Difference,
    string? Note,
    bool HasPhoto,
    string Status,
    string ReportedBy,
    DateTimeOffset ReportedAt,
    string? AnsweredBy,
    DateTimeOffset? AnsweredAt,
    string? AnswerNote,
    decimal? AppliedQuantity,
    decimal Value,
    string? Shop);
