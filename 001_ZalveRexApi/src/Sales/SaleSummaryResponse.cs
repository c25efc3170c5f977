/*
 * Lighter sale record holding only identity, customer name, amounts and payment status.
 */
namespace ZalveRex.Api.Sales;

public sealed record SaleSummaryResponse(
    Guid Id,
    long Number,
    DateTimeOffset CreatedAt,
    string? CustomerName,
    decimal Total,
    decimal Paid,
    decimal Balance,
    string PaymentStatus);
