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

/// <summary>Accepting an order: the status seen (Pending unless given), who, and a waiter to give it to.</summary>
public sealed record QrAcceptRequest(string? From = null, string? By = null, Guid? ForUserId = null);

public sealed record QrDeclineRequest(string? From, string? Reason, string? By);

/// <summary>Moving an order on; PouredBy and AlsoPouredBy say who put the drinks out.</summary>
public sealed record QrMoveRequest(string Status, string? From, string? By, Guid? PouredBy = null, IReadOnlyList<Guid>? AlsoPouredBy = null);

public sealed record QrAcceptResponse(QrOrderOut Order, RoundResponse Round);
