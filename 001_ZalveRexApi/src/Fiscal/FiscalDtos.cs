/*
 * Declares immutable response records for fiscal codes, code refresh results and fiscal documents.
 */
namespace ZalveRex.Api.Fiscal;

public sealed record FiscalCodeResponse(string Code, string Name);

public sealed record CodesRefreshResponse(int Codes, int ItemClasses, DateTimeOffset UpdatedAt);

/// <summary>
/// Kind is the only optional parameter and defaults to "Sale" when callers omit it.
/// </summary>
public sealed record FiscalDocumentResponse(
    Guid Id,
    Guid SaleId,
    long SaleNumber,
    decimal Total,
    DateTimeOffset SoldAt,
    string Status,
    string Mode,
    int Attempts,
    string? LastError,
    string? ReceiptNumber,
    DateTimeOffset? SignedAt,
    string Kind = "Sale");
