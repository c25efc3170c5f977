/*
 * Immutable records for job cards: a save request carrying optional customer and vehicle fields
 * plus its line requests, and a returned line shape with SKU, unit price, line total and stock on
 * hand.
 */
namespace ZalveRex.Services;

public sealed record JobLineRequestDto(
    string Kind,
    Guid ProductId,
    string Description,
    string Mechanic,
    decimal Quantity,
    decimal? UnitPrice);

public sealed record SaveJobCardDto(
    Guid? CustomerId,
    string? CustomerName,
    string? CustomerPhone,
    string? Plate,
    string? Make,
    string? Model,
    int? Year,
    int? Mileage,
    string? Note,
    IReadOnlyList<JobLineRequestDto> Lines);

/// <summary>
/// Unlike the request line, UnitPrice here is required, while Sku, Mechanic and OnHand may be null.
/// </summary>
public sealed record JobLineDto(
    Guid Id,
    string Kind,
    Guid ProductId,
    string? Sku,
    string Description,
    string? Mechanic,
    decimal Quantity,
    decimal UnitPrice,
    decimal LineTotal,
    decimal? OnHand);
