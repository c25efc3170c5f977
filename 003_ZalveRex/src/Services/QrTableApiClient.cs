using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalveRex.Services;

/// <summary>
/// One order a guest placed from a table's QR code (the service hands on the hub's QrOrderOut).
/// Location is "AtBar", "Unclear" or "NotShared"; FoodStatus follows the kitchen for food.
/// </summary>
public sealed record QrOrderDto(
    Guid Id,
    int Number,
    string Place,
    string? CustomerName,
    string? Customer,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    long? TabNumber,
    decimal Total,
    string? Note,
    IReadOnlyList<QrOrderLineDto> Lines,
    string? Location,
    int? DistanceMeters,
    string Status,
    bool HasFood,
    bool HasDrinks,
    string? FoodStatus,
    DateTimeOffset? DrinksServedAt,
    DateTimeOffset? FoodReadyAt,
    DateTimeOffset? AcceptedAt,
    long? KitchenNumber,
    string? AnsweredBy,
    string? DeclineReason,
    string? Giveaway,
    decimal DjTotal);

/// <summary>
/// The QR orders board: the orders, whether ordering is open, when each guest's phone last left
/// a bill unpaid, and the staff on each order.
/// </summary>
public sealed record QrOrdersDto(
    List<QrOrderDto> Orders,
    bool OrderingOpen,
    Dictionary<string, DateTimeOffset>? LeftUnpaidBefore,
    Dictionary<Guid, QrOrderStaffDto>? Staff);

/// <summary>
/// A QR table order as the staff see it.
/// </summary>
public sealed record QrOrderStaffDto(
    string? Point,
    Guid? PointId,
    string? Bartender,
    Guid? BartenderId,
    string? Waiter,
    Guid? WaiterId,
    string? GivenBy,
    bool TookItSelf,
    string? Drinks,
    string? FoodBy,
    DateTimeOffset TakenAt,
    Guid? GivenById = null,
    bool Following = false,
    string? Payment = null,
    decimal Paid = 0m,
    decimal Due = 0m)
{
    /// <summary>The order in words: the waiter on it and whether they took it themselves or who gave it
    /// to them, the point when no drinks source is set (otherwise where the drinks come from), who carries
    /// the food, and a note when you only follow it and it isn't yours to account for.</summary>
    public string Text => string.Join("  ·  ", new[]
    {
        Waiter is null ? null : TookItSelf ? Waiter + " took it" : Waiter + ", given by " + GivenBy,
        Drinks is null ? Point : null,
        Drinks is null ? null : "drinks from " + Drinks,
        FoodBy is null ? null : "food carried by " + FoodBy,
        Following ? "you follow it (not yours to account for)" : null,
    }.Where(s => !string.IsNullOrEmpty(s)));
}

/// <summary>
/// Accepting an order returns both the order and the round together.
/// </summary>
public sealed record QrAcceptDto(QrOrderDto Order, RoundDto Round);

public sealed record QrGiveawayItemDto(Guid Id, string Name);

public sealed record QrMenuItemDto(Guid Id, string Name, decimal Price)
{
    /// <summary>
    /// N2 uses the current culture's separators and always shows two decimals, so a price of 1234.5
    /// reads "K 1,234.50" under an English culture.
    /// </summary>
    public string Text => $"{Name}  (K {Price:N2})";
}

/// <summary>
/// A category keeps its items in the order given, and an empty list is allowed.
/// </summary>
public sealed record QrMenuCategoryDto(string Name, IReadOnlyList<QrMenuItemDto> Items);

/// <summary>
/// The menu is just its categories; an item appears under whichever category lists it.
/// </summary>
public sealed record QrMenuDto(IReadOnlyList<QrMenuCategoryDto> Categories);
