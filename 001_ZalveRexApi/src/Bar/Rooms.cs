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

/// <summary>A booking to create or change (the client's SaveBookingDto).</summary>
public sealed record SaveBookingRequest(
    Guid? TableId, string? CustomerName, string? Phone, int? Guests, string? Note,
    DateTimeOffset? StartsAt, DateTimeOffset? EndsAt, decimal? Deposit, string? DepositMethod, string? DepositReference);

public sealed record CancelBookingRequest(string? Reason, bool? NoShow, bool? KeepDeposit);

/// <summary>A booking as the client's BookingDto reads it.</summary>
public sealed record BookingResponse(
    Guid Id, long Number, Guid TableId, string RoomName, string CustomerName, string? Phone, int? Guests, string? Note,
    DateTimeOffset StartsAt, DateTimeOffset EndsAt, string Status, decimal Deposit, string? DepositMethod,
    string? DepositReference, DateTimeOffset? DepositReceivedAt, bool DepositUsed, Guid? TabId, string? CancelReason,
    string? CreatedBy);

/// <summary>The live room charge of a tab, with any open booking deposit to knock off.</summary>
public sealed record RoomChargeResult(RoomCharge? Charge, decimal Deposit, string? DepositMethod, string? DepositReference);
