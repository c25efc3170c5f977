/*
 * Immutable records carry bar tab data: a tab response holds a read-only list of line responses,
 * and an open-tab request carries an optional table, a name and a note.
 */
namespace ZalveRex.Api.Bar;

public sealed record TabLineResponse(
    Guid Id, Guid ProductId, string ProductName, decimal Quantity, decimal UnitPrice, decimal LineTotal,
    bool IsHappyHour, string Note, int Round, string Status, DateTimeOffset AddedAt, string AddedBy, string Station, Guid? SaleId,
    string VoidReason, string Choices = null);

/// <summary>
/// The four trailing room and regular fields have defaults (false or null), so callers may leave
/// them out.
/// </summary>
public sealed record TabResponse(
    Guid Id, long Number, Guid? TableId, string TableName, string Name, string Title, string Note, string Status,
    DateTimeOffset OpenedAt, string OpenedBy, DateTimeOffset? ClosedAt, decimal Total, decimal PaidTotal,
    IReadOnlyList<TabLineResponse> Lines, bool HasRoom = false, string RoomText = null, decimal? RoomChargeDue = null, string RegularCode = null);

public sealed record OpenTabRequest(Guid? TableId, string Name, string Note);
