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
