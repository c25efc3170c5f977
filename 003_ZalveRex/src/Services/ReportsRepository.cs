
/*
 * Immutable result records for sales reports: per-method payment totals, a period sales summary,
 * top products and customer balances, with display-only properties derived from the stored values.
 */
namespace ZalveRex.Services;

public sealed record PaymentMethodTotalDto(string Method, decimal Amount)
{
    public string DisplayName => PaymentMethods.DisplayName(Method);
}

public sealed record SalesSummaryDto(
    DateTimeOffset From,
    DateTimeOffset To,
    int SaleCount,
    decimal Subtotal,
    decimal DiscountTotal,
    decimal Total,
    decimal TaxTotal,
    decimal PaidAtSale,
    decimal OutstandingFromTheseSales,
    IReadOnlyList<PaymentMethodTotalDto> PaymentsReceived,
    decimal TotalPaymentsReceived);

public sealed record TopProductDto(
    Guid ProductId,
    string Sku,
    string Name,
    decimal Quantity,
    decimal Total);

public sealed record CustomerBalanceDto(
    Guid CustomerId,
    string Name,
    string Phone,
    decimal Balance,
    DateTimeOffset? OldestUnpaidSale)
{
    /// <summary>
    /// Null OldestUnpaidSale gives an empty string; otherwise it is converted to local time and
    /// formatted with the current culture's short date pattern "d".
    /// </summary>
    public string OldestUnpaidSaleLocal => OldestUnpaidSale?.ToLocalTime().ToString("d")
                                       ?? "";
}
