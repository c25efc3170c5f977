/*
 * Describes one returned sale line: product identity, quantity, pricing, discount, line total, tax
 * and optional choices.
 */
namespace ZalveRex.Api.Sales;

public sealed record SaleLineResponse(
    Guid ProductId,
    string Sku,
    string ProductName,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    decimal LineTotal,
    string? TaxName,
    decimal TaxRate,
    decimal TaxAmount,
    string? Choices = null);
