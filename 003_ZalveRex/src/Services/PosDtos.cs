namespace ZalveRex.Services;

/// <summary>A room-hire charge as returned by the server: the fee, the table spend and the minimum spend
/// it is set against, and the resulting charge.</summary>
public sealed record RoomChargeDto(
    Guid TableId,
    string RoomName,
    Guid ProductId,
    DateTimeOffset From,
    DateTimeOffset To,
    string TimeText,
    decimal Fee,
    decimal Spend,
    decimal MinimumSpend,
    decimal Charge,
    bool Waived,
    string Explanation);

/// <summary>A room-hire charge together with its deposit.</summary>
public sealed record RoomChargeResultDto(RoomChargeDto Charge, decimal Deposit, string DepositMethod, string DepositReference);

/// <summary>
/// Request to open a named tab; a null TableId opens it without a table.
/// </summary>
public sealed record OpenTabDto(Guid? TableId, string Name, string? Note);

/// <summary>
/// One ordered line of a round; HappyHour and Choices may be left null when not given.
/// </summary>
public sealed record RoundLineDto(
    Guid ProductId,
    decimal Quantity,
    string? Note,
    bool? HappyHour,
    IReadOnlyList<Guid>? Choices = null);

/// <summary>
/// A round as returned by the server; KitchenOrderNumber stays null unless a kitchen order was
/// raised, and the tab comes back with it.
/// </summary>
public sealed record RoundDto(TabDto Tab, int Round, IReadOnlyList<TabLineDto> Lines, long? KitchenOrderNumber = null);
