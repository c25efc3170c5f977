/*
 * Immutable records that carry one supplier purchase, its product lines and its supplier payments,
 * with a display string for each payment.
 */
namespace ZalveRex.Services;
public sealed record PurchaseLineDto(int LineNumber, Guid ProductId, long? ProductNumber, string Sku, string ProductName, decimal Quantity, decimal UnitCost, decimal LineTotal, decimal SellingPrice, decimal SellingTotal, string? BatchNumber = null, DateOnly? ExpiryDate = null);
/// <summary>
/// DisplayText converts PaidAt to local time before taking the date; with comma grouping, an Amount
/// of 1234.5 shows as "K 1,234.50", and the parentheses appear only when Reference is non-empty.
/// </summary>
public sealed record SupplierPaymentLineDto(string Method, decimal Amount, string Reference, DateTimeOffset PaidAt)
{
    /// <summary>Date, payment method, amount and optional reference of one supplier payment.</summary>
    public string DisplayText => $"{PaidAt.ToLocalTime():yyyy-MM-dd}  {PaymentMethods.DisplayName(Method)}  K {Amount:N2}"
        + (string.IsNullOrEmpty(Reference) ? "" : "  (" + Reference + ")");
}
/// <summary>
/// Record equality compares Lines and Payments by list reference, not by their contents.
/// </summary>
public sealed record PurchaseDto(Guid Id, long Number, Guid SupplierId, string SupplierName, DateTimeOffset PurchaseDate, string Reference, string Note, decimal Total, decimal SellingTotal, decimal Paid, decimal Balance, string PaymentStatus, uint Version, IReadOnlyList<PurchaseLineDto> Lines, IReadOnlyList<SupplierPaymentLineDto> Payments);
