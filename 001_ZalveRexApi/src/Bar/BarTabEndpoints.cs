/*
 * Declares the request and response records for bar tab operations, such as adding rounds,
 * splitting, moving or voiding lines, leaving a tab unpaid, and describing happy-hour settings.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using ZalveRex.Api.Data;
using ZalveRex.Api.Inventory;

namespace ZalveRex.Api.Bar;

public sealed record LeftUnpaidRequest(string? Note);

/// <summary>
/// Every field is nullable, and HappyHour and Choices default to null when the constructor omits
/// them.
/// </summary>
public sealed record RoundLineRequest(Guid? ProductId, decimal? Quantity, string? Note, bool? HappyHour = null, IReadOnlyList<Guid>? Choices = null);

public sealed record AddRoundRequest(IReadOnlyList<RoundLineRequest>? Lines);

/// <summary>
/// KitchenOrderNumber defaults to null when it is not supplied.
/// </summary>
public sealed record RoundResponse(TabResponse Tab, int Round, IReadOnlyList<TabLineResponse> Lines, long? KitchenOrderNumber = null);

public sealed record SplitLineRequest(decimal? Quantity);

public sealed record MoveTabRequest(Guid? UserId);

public sealed record VoidLineRequest(string? Reason);

public sealed record HappyHourResponse(Guid Id, string Name, int Days, string StartTime, string EndTime, decimal DiscountPercent, IReadOnlyList<Guid> CategoryIds, bool IsActive);
