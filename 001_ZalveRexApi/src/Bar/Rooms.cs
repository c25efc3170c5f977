namespace ZalveRex.Api.Bar;

/// <summary>
/// All members are nullable with null defaults, so a request can carry any subset of the room's
/// charging fields.
/// </summary>
public sealed record SaveRoomRequest(
    string? ChargeMode = null,
    decimal? Rate = null,
    decimal? BlockHours = null,
    int? RoundUpMinutes = null,
    decimal? MinimumSpend = null,
    string? BelowMinimum = null,
    string? Notes = null
);

/// <summary>
/// InUseTabId and InUseTitle are nullable and may be null together.
/// </summary>
public sealed record RoomResponse(
    Guid TableId,
    string Name,
    string? Area,
    bool IsActive,
    Guid ProductId,
    string ChargeMode,
    decimal Rate,
    decimal BlockHours,
    int RoundUpMinutes,
    decimal MinimumSpend,
    string BelowMinimum,
    string? Notes,
    Guid? InUseTabId,
    string? InUseTitle,
    string Summary
);
