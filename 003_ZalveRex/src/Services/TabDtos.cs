using System;
using System.Collections.Generic;

namespace ZalveRex.Services;

/// <summary>One line on a bar tab. Status: Open = on the tab awaiting payment, Paid = settled in a
/// sale, Void = voided, LeftUnpaid = walked out (loss).</summary>
public sealed record TabLineDto(
    Guid Id,
    Guid ProductId,
    string ProductName,
    decimal Quantity,
    decimal UnitPrice,
    decimal LineTotal,
    bool IsHappyHour,
    string? Note,
    int Round,
    string Status,
    DateTimeOffset AddedAt,
    string AddedBy,
    string? Station,
    Guid? SaleId,
    string? VoidReason,
    // Choice modifier chosen for this line, e.g. "Milk | +1". Null for plain products.
    string? Choices = null)
{
    /// <summary>
    /// The comparison is exact and case-sensitive, so only the literal "Open" counts; "open" or a
    /// padded value would treat the line as settled.
    /// </summary>
    public bool IsOpen => Status == "Open";
    /// <summary>Bill/receipt display name — the product name plus any choices, e.g. "Beer (50c)
    /// (Milk | +10c)". Falls back to the plain name when no choice was selected.</summary>
    public string NameWithChoices => Choices is null ? ProductName : $"{ProductName} ({Choices})";
    /// <summary>
    /// Any status other than Paid, Void or LeftUnpaid, including Open, shows an empty label, so
    /// open lines carry no status text. A voided line with no VoidReason still reads "Void: " with
    /// nothing after the colon.
    /// </summary>
    public string StatusText => Status switch
    {
        "Paid" => "Paid",
        "Void" => $"Void: {VoidReason}",
        "LeftUnpaid" => "Left unpaid",
        _ => ""
    };
}

/// <summary>A bar tab: a named container for the orders of one customer, a whole group, or a
/// table. It optionally carries a room code (<see cref="RoomText"/>).</summary>
public sealed record TabDto(
    Guid Id, long Number, Guid? TableId, string? TableName,
    string Name, string? Title, string? Note, string Status,
    DateTimeOffset OpenedAt, string OpenedBy, DateTimeOffset? ClosedAt,
    decimal Total, decimal PaidTotal,
    IReadOnlyList<TabLineDto> Lines,
    bool HasRoom = false, string? RoomText = null, decimal? RoomChargeDue = null, string? RegularCode = null);
