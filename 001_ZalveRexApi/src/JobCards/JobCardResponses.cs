namespace ZalveRex.Api.JobCards;

public sealed record JobStatusRequest(string? Status);

public sealed record JobLineResponse(
    Guid Id,
    string Kind,
    Guid ProductId,
    string Sku,
    string Description,
    string Mechanic,
    decimal Quantity,
    decimal UnitPrice,
    decimal LineTotal,
    decimal? OnHand);

/// <summary>
/// Amount and Reference are nullable, so a deposit may arrive without an amount or payment
/// reference.
/// </summary>
public sealed record JobDepositRequest(
    string Method,
    decimal? Amount,
    string? Reference);

/// <summary>
/// Full job card as returned to clients. Parts, labour and overall Total are reported side by
/// side. SaleId, SaleNumber and DepositReceivedAt are nullable, so clients must handle a card
/// with no linked sale or no deposit receipt time.
/// </summary>
public sealed record JobCardResponse(
    Guid Id, long Number, string Status,
    Guid? CustomerId, string CustomerName, string? CustomerPhone,
    string? Plate, string? Make, string? Model, int? Year, int? Mileage, string? Note,
    decimal PartsTotal, decimal LabourTotal, decimal Total,
    decimal Deposit, string? DepositMethod, string? DepositReference, DateTimeOffset? DepositReceivedAt,
    Guid? SaleId, long? SaleNumber,
    DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt,
    IReadOnlyList<JobLineResponse> Lines);

/// <summary>List-screen projection: the header without its lines, to keep the list light.</summary>
public sealed record JobCardSummaryResponse(
    Guid Id, long Number, string Status, string CustomerName, string? Plate,
    string Vehicle, decimal Total, decimal Deposit, DateTimeOffset UpdatedAt);
