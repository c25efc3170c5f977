/*
 * Immutable records carrying synced data: happy hours, category-to-station mappings, product stock
 * links, QR ordering places and QR shop settings. Two records add computed display text.
 */
using System;
using System.Collections.Generic;

namespace ZalveRex.Services;

public sealed record ActiveHappyHourDto(
    Guid Id,
    string Name,
    decimal DiscountPercent,
    IReadOnlyList<Guid> CategoryIds,
    string EndsAt);

public sealed record StationDto(
    Guid CategoryId,
    string CategoryName,
    string Station);

public sealed record StockLinkDto(
    Guid ProductId,
    string ProductName,
    Guid SourceProductId,
    string SourceProductName,
    decimal UnitsPerSource)
{
    /// <summary>
    /// "0.###" keeps up to three decimals and drops trailing zeros, so 2.500 shows as "2.5 Cola per
    /// Crate".
    /// </summary>
    public string Summary => $"{UnitsPerSource:0.###} {ProductName} per {SourceProductName}";
}

public sealed record QrPlaceDto(
    Guid PosTableId,
    string Label,
    string? Area,
    string Token,
    string Url,
    bool IsActive)
{
    /// <summary>
    /// Only a null Area is left out; an empty Area still gives "Label ()".
    /// </summary>
    public string DisplayText => Area != null ? Label + " (" + Area + ")" : Label;
}

public sealed record QrShopDto(
    bool OrderingOpen,
    bool HasLocation,
    double? Latitude,
    double? Longitude,
    int RadiusMeters,
    bool BlockWithoutLocation,
    string MenuHash,
    IReadOnlyList<QrPlaceDto> Places,
    bool DjTips = true,
    string PerformerTips = "Off");
