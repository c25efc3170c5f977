namespace ZalveRex.Api.Bar;

/// <summary>
/// Response shape for a bar table; SortOrder and IsActive are always present here even though the
/// save request leaves them optional.
/// </summary>
public sealed record BarTableResponse(
    Guid Id,
    string Name,
    string Area,
    int SortOrder,
    bool IsActive);

// All but Name optional on save.
public sealed record SaveBarTableRequest(
    string Name,
    string Area,
    int? SortOrder,
    bool? IsActive);

// Compact tab-list row for the tabs index.
public sealed record TabSummaryResponse(
    Guid Id,
    long Number,
    Guid? TableId,
    string? TableName,
    string? Name,
    string? Title,
    DateTimeOffset OpenedAt,
    string OpenedBy,
    decimal Total,
    int OpenItems,
    string Status,
    DateTimeOffset? ClosedAt = null,
    decimal Spent = 0m);
