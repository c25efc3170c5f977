using System.Text.Json.Serialization;
using ZalveRex.Licensing;

namespace ZalveRex.Api.Bar;

/// <summary>The venue's own part of a QR order, in names, as the client's QrOrderStaffDto reads it.</summary>
public sealed record QrOrderStaffOut(
    string? Point, Guid? PointId, string? Bartender, Guid? BartenderId, string? Waiter, Guid? WaiterId,
    string? GivenBy, bool TookItSelf, string? Drinks, string? FoodBy, DateTimeOffset TakenAt,
    Guid? GivenById = null, bool Following = false, string? Payment = null, decimal Paid = 0m, decimal Due = 0m);

/// <summary>The order screen: the hub's orders, each phone's last walkout, and the staff rows.</summary>
public sealed record QrOrdersView(
    bool OrderingOpen, bool TakingOrders, IReadOnlyList<QrOrderOut> Orders,
    Dictionary<string, DateTimeOffset> LeftUnpaidBefore, Dictionary<Guid, QrOrderStaffOut> Staff, bool ShowOrders);

/// <summary>
/// Accepting an order: the status seen (Pending unless given), the station that answered, and a
/// waiter to give it to; the names are those the till sends.
/// </summary>
public sealed record QrAcceptRequest(
    [property: JsonPropertyName("status")] string? From = null,
    [property: JsonPropertyName("station")] string? By = null,
    Guid? ForUserId = null);

public sealed record QrDeclineRequest(
    [property: JsonPropertyName("status")] string? From,
    string? Reason,
    [property: JsonPropertyName("station")] string? By);

/// <summary>Moving an order on; PouredBy and AlsoPouredBy say who put the drinks out.</summary>
public sealed record QrMoveRequest(string Status, string? From, [property: JsonPropertyName("station")] string? By,
    Guid? PouredBy = null, IReadOnlyList<Guid>? AlsoPouredBy = null);

public sealed record QrAcceptResponse(QrOrderOut Order, RoundResponse Round);
