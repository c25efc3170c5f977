namespace ZalveRex.Api.Reports;

/// <summary>One payment method and the total that came in by it.</summary>
public sealed record PaymentMethodTotal(string Method, decimal Amount);

/// <summary>
/// Totals of the sales in a window, with the payments received by method and the returns.
/// </summary>
public sealed record SalesSummaryResponse(
    DateTimeOffset From, DateTimeOffset To, int SaleCount, decimal Subtotal, decimal DiscountTotal, decimal Total,
    decimal TaxTotal, decimal PaidAtSale, decimal OutstandingFromTheseSales,
    IReadOnlyList<PaymentMethodTotal> PaymentsReceived, decimal TotalPaymentsReceived,
    decimal ReturnsTotal = 0m, int ReturnCount = 0);
