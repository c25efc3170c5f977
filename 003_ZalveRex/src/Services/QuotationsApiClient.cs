/*
 * Immutable records carry a quotation request, with an optional customer id or customer details,
 * validity in days and product lines, and also the priced lines returned for it.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace ZalveRex.Services;

public sealed record QuotationLineDto(Guid ProductId, decimal Quantity, decimal Discount);

public sealed record CreateQuotationDto(
    Guid? CustomerId,
    string? CustomerName,
    string? CustomerAddress,
    string? CustomerPhone,
    string? Note,
    int ValidDays,
    IReadOnlyList<QuotationLineDto> Lines);

/// <summary>
/// Each result line echoes the requested product, quantity and discount, and adds SKU, name, unit
/// price, line total and tax figures.
/// </summary>
public sealed record QuotationLineResultDto(
    Guid ProductId,
    string Sku,
    string ProductName,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    decimal LineTotal,
    string? TaxName,
    decimal TaxRate,
    decimal TaxAmount);
