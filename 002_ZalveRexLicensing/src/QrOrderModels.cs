using System;
using System.Collections.Generic;

namespace ZalveRex.Licensing;

/// <summary>One line of a guest's QR order.</summary>
public sealed record QrOrderLineOut(Guid ProductId, string Name, decimal Quantity, decimal UnitPrice, string? Note = null, bool Food = false);

/// <summary>
/// A guest's QR order as the hub keeps it: what the till accepts, moves and shows. Status runs
/// Pending, Accepted, Making, OnTheWay, Served (or Declined, Expired); FoodStatus runs Cooking,
/// Ready, Served.
/// </summary>
public sealed record QrOrderOut(
    Guid Id, int Number, string Status, string? Place, Guid? PosTableId, string? CustomerName, string? Customer,
    string? Note, IReadOnlyList<QrOrderLineOut> Lines, decimal Total, bool HasDrinks, bool HasFood,
    string? FoodStatus, long? KitchenNumber, long? TabNumber, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt,
    DateTimeOffset? AcceptedAt = null, DateTimeOffset? DrinksServedAt = null, DateTimeOffset? FoodReadyAt = null,
    string? AnsweredBy = null, string? DeclineReason = null, string? Location = null, int? DistanceMeters = null,
    string? RegularCode = null, string? Giveaway = null, decimal DjTotal = 0m);

/// <summary>The hub's order list: whether ordering is open and taking orders, and the orders.</summary>
public sealed record QrOrdersResponse(bool OrderingOpen, bool TakingOrders, IReadOnlyList<QrOrderOut> Orders);

/// <summary>QR ordering settings; null leaves a setting as it is.</summary>
public sealed record QrSettingsRequest(
    bool? OrderingOpen = null, double? Latitude = null, double? Longitude = null, int? RadiusMeters = null,
    bool? BlockWithoutLocation = null, bool ClearLocation = false, bool? DjTips = null, string? PerformerTips = null);

/// <summary>A performer guests can tip, as the hub holds them.</summary>
public sealed record QrPerformerOut(Guid UserId, string Name, bool AcceptsTips, string? MobileMoney);

/// <summary>A performer's settings; null leaves a setting as it is.</summary>
public sealed record QrPerformerSettings(string? Name, string? MobileMoney, bool? AcceptsTips);
