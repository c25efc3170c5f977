/*
 * Holds a return's identity, creation time, total and reason name, a subset of ReturnResponse's
 * fields.
 */
namespace ZalveRex.Api.Sales;

public sealed record ReturnSummaryResponse(
    Guid Id,
    long Number,
    DateTimeOffset CreatedAt,
    decimal Total,
    string? ReasonName);
