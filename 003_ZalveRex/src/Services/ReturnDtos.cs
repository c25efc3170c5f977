/*
 * Immutable records describe a sale offered for return, and a request to create a return from
 * chosen sale lines, refund payments and optional approver credentials.
 */
namespace ZalveRex.Services;

public sealed record ReturnableSaleDto(Guid SaleId, long Number, DateTimeOffset CreatedAt, Guid? CustomerId, string? CustomerName, decimal Total, decimal Returned, decimal PaidNet, decimal Balance, string? ApprovalReason, IReadOnlyList<ReturnableLineDto> Lines, IReadOnlyList<ReturnReasonDto> Reasons);

public sealed record ReturnLineRequestDto(Guid SaleLineId, decimal Quantity, bool Restock);

public sealed record RefundDto(string Method, decimal Amount, string? Reference);

/// <summary>
/// Both approver fields are nullable, so a request may carry no credentials at all.
/// </summary>
public sealed record CreateReturnDto(string ReasonCode, string? Note, IReadOnlyList<ReturnLineRequestDto> Lines, IReadOnlyList<RefundDto> Refunds, string? ApproverUsername, string? ApproverPassword);
