/*
 * Immutable records that shape a purchase for API output: a header with supplier, totals, payment
 * state and version, holding its purchased lines and supplier payments as read-only lists.
 */
namespace ZalveRex.Api.Purchases;

/// <summary>
/// BatchNumber and ExpiryDate default to null, so a line can be built without them.
/// </summary>
public sealed record PurchaseLineResponse(
    int LineNumber,
    Guid ProductId,
    long? ProductNumber,
    string Sku,
    string ProductName,
    decimal Quantity,
    decimal UnitCost,
    decimal LineTotal,
    decimal SellingPrice,
    decimal SellingTotal,
    string? BatchNumber = null,
    DateOnly? ExpiryDate = null);

/// <summary>
/// One payment to the supplier, with its method, amount, optional reference and time paid.
/// </summary>
public sealed record SupplierPaymentLineResponse(
    string Method,
    decimal Amount,
    string? Reference,
    DateTimeOffset PaidAt);

public sealed record PurchaseResponse(
    Guid Id,
    long Number,
    Guid SupplierId,
    string SupplierName,
    DateTimeOffset PurchaseDate,
    string? Reference,
    string? Note,
    decimal Total,
    decimal SellingTotal,
    decimal Paid,
    decimal Balance,
    string PaymentStatus,
    uint Version,
    IReadOnlyList<PurchaseLineResponse> Lines,
    IReadOnlyList<SupplierPaymentLineResponse> Payments);
