/*
 * Request and response records for sale returns: a return request carries a reason code, the sale
 * lines to return, refund entries and optional approver credentials, while responses describe
 * returnable sale lines and return reasons.
 */
namespace ZalveRex.Api.Sales;

public sealed record ReturnLineRequest(Guid? SaleLineId, decimal? Quantity, bool? Restock);
public sealed record RefundRequest(string Method, decimal? Amount, string? Reference);
/// <summary>
/// Both approver fields default to null, so callers can leave them out.
/// </summary>
public sealed record CreateReturnRequest(string ReasonCode, string? Note, IReadOnlyList<ReturnLineRequest> Lines, IReadOnlyList<RefundRequest> Refunds, string? ApproverUsername = null, string? ApproverPassword = null);
public sealed record ReturnableLineResponse(
    Guid SaleLineId, Guid ProductId, string? Sku, string? ProductName, bool IsService,
    decimal Sold, decimal Returned, decimal Remaining, decimal UnitPrice, decimal Discount, decimal LineTotal, decimal ReturnedValue);
public sealed record ReturnReasonResponse(string Code, string Name);
