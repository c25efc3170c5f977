using System;
using System.Text.Json.Serialization;

namespace ZalveRex.Services;

/// <summary>A timed room (VIP, billiards, etc.), linked to a product.</summary>
public sealed record RoomDto(
    Guid TableId,
    string Name,
    string Area,
    bool IsActive,
    Guid ProductId,
    string ChargeMode,
    decimal Rate,
    decimal BlockHours,
    int RoundUpMinutes,
    decimal MinimumSpend,
    string BelowMinimum,
    string Notes,
    Guid? InUseTabId,
    string? InUseTitle,
    string Summary)
{
    /// <summary>
    /// Status depends only on InUseTitle being null, not on InUseTabId, so a room with a tab id but
    /// no title still reads "Free"; an empty title gives "In use: ".
    /// </summary>
    public string StatusText => InUseTitle is null ? "Free" : $"In use: {InUseTitle}";
}

/// <summary>Charging settings used when a room is created or updated.</summary>
public sealed record SaveRoomDto(
    string ChargeMode,
    decimal Rate,
    decimal BlockHours,
    int RoundUpMinutes,
    decimal MinimumSpend,
    string BelowMinimum,
    string Notes);
