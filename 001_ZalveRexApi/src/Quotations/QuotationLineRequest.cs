namespace ZalveRex.Api.Quotations;

/// <summary>One quoted product line: the product it quotes, its quantity, and
/// the per-line discount. The unit price and totals are stored on the record
/// (the price snapshot), not accepted here — a quotation prices from the
/// catalogue, it never takes a price in.</summary>
public sealed record QuotationLineRequest(Guid? ProductId, decimal? Quantity,
    decimal? Discount);
