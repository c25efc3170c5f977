namespace ZalveRex.Api.Quotations;

/// <summary>The basket saved as a quotation, as the client's CreateQuotationDto sends it.</summary>
public sealed record CreateQuotationRequest(
    Guid? CustomerId,
    string? CustomerName,
    string? CustomerAddress,
    string? CustomerPhone,
    string? Note,
    int? ValidDays,
    IReadOnlyList<QuotationLineRequest>? Lines);

/// <summary>
/// Lines is declared non-nullable here, unlike the request's, so callers get a list and need no
/// null check before reading it.
/// </summary>
public sealed record QuotationResponse(
    Guid Id,
    long Number,
    DateTimeOffset CreatedAt,
    DateTimeOffset ValidUntil,
    Guid? CustomerId,
    string? CustomerName,
    string? CustomerAddress,
    string? CustomerPhone,
    string? Note,
    decimal Subtotal,
    decimal DiscountTotal,
    decimal Total,
    decimal TaxTotal,
    IReadOnlyList<QuotationLineResponse> Lines);

/// <summary>
/// TaxName may be null while TaxRate and TaxAmount are plain decimals, so every line carries
/// numbers even without a tax name.
/// </summary>
public sealed record QuotationLineResponse(
    Guid ProductId,
    string Sku,
    string ProductName,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    decimal LineTotal,
    string? TaxName,
    decimal TaxRate,
    decimal TaxAmount);

/// <summary>The client reads <c>error</c>.</summary>
public sealed record ErrorResponse(string Error);
