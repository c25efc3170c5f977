/*
 * Immutable record of one sale: totals, payment state, line and payment lists, and optional fiscal
 * data whose type comes from the Fiscal namespace.
 */
using ZalveRex.Api.Fiscal;

namespace ZalveRex.Api.Sales;

/// <summary>
/// Trailing parameters are optional; when omitted, Returned is zero and the rest null.
/// </summary>
public sealed record SaleResponse(
    Guid Id,
    long Number,
    DateTimeOffset CreatedAt,
    Guid? CustomerId,
    string? CustomerName,
    decimal Subtotal,
    decimal DiscountTotal,
    decimal Total,
    decimal TaxTotal,
    decimal Paid,
    decimal Balance,
    string PaymentStatus,
    string? Note,
    IReadOnlyList<SaleLineResponse> Lines,
    IReadOnlyList<SalePaymentResponse> Payments,
    string? ServedBy = null,
    SaleFiscalResponse? Fiscal = null,
    decimal Returned = 0m,
    long? KitchenOrderNumber = null);
