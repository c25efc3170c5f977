/*
 * Sealed records that carry sale-return data out of the API (refunds, returned lines, and a
 * returnable sale with its lines and reasons), compared by value.
 */
namespace ZalveRex.Api.Sales;

public sealed record RefundResponse(string Method, decimal Amount, string? Reference);

public sealed record ReturnLineResponse(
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
    bool Restock);

/// <summary>
/// Each sale carries read-only lists of its returnable lines and return reasons.
/// </summary>
public sealed record ReturnableSaleResponse(
    Guid SaleId,
    long Number,
    DateTimeOffset CreatedAt,
    Guid? CustomerId,
    string? CustomerName,
    decimal Total,
    decimal Returned,
    decimal PaidNet,
    decimal Balance,
    string? ApprovalReason,
    IReadOnlyList<ReturnableLineResponse> Lines,
    IReadOnlyList<ReturnReasonResponse> Reasons);
