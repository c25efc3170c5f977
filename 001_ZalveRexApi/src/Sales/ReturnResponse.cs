using ZalveRex.Api.Fiscal;

namespace ZalveRex.Api.Sales;

/// <summary>
/// A recorded return event. Includes the return's identity (Id, Number,
/// CreatedAt), the origin sale's identity and date, the reason code and
/// name, every return line, the refunds paid out and the aggregate sums,
/// who carried it out and who approved it, and the fiscal data.
/// </summary>
public sealed record ReturnResponse(
    Guid Id,
    long Number,
    Guid SaleId,
    long SaleNumber,
    DateTimeOffset SaleDate,
    DateTimeOffset CreatedAt,
    string? ReasonCode,
    string? ReasonName,
    string? Note,
    string? CustomerName,
    decimal Total,
    decimal TaxTotal,
    decimal OffAccount,
    IReadOnlyList<ReturnLineResponse> Lines,
    IReadOnlyList<RefundResponse> Refunds,
    string DoneBy,
    string? ApprovedBy,
    SaleFiscalResponse Fiscal);
