/*
 * Describes one sale payment: method, amount, optional reference and receipt time.
 */
namespace ZalveRex.Api.Sales;

public sealed record SalePaymentResponse(string Method, decimal Amount, string? Reference, DateTimeOffset ReceivedAt);
