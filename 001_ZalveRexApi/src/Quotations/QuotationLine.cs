namespace ZalveRex.Api.Quotations;

/// <summary>
/// One quoted product line. Mirrors <see cref="Sales.SaleLine"/>'s price
/// snapshot (VAT-inclusive unit price, per line) so the printed sheet is
/// self-contained and immune to later catalogue changes.
/// </summary>
public sealed class QuotationLine
{
    public Guid Id { get; set; }
    public Guid QuotationId { get; set; }

    /// <summary>
    /// ProductId identifies the product, while Sku and ProductName below keep what was printed even
    /// if the product later changes.
    /// </summary>
    public Guid ProductId { get; set; }

    /// <summary>SKU printed on the sheet after a catalogue delete renames or
    /// archives the quoted product's own SKU.</summary>
    public string Sku { get; set; } = "";

    /// <summary>Name the product had when it was quoted, for the same reason.</summary>
    public string ProductName { get; set; } = "";

    public decimal Quantity { get; set; }

    /// <summary>VAT-inclusive unit price — snapshot of the tier the quote was
    /// priced at.</summary>
    public decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }
    /// <summary>
    /// LineTotal is stored, not worked out from Quantity, UnitPrice and Discount on read.
    /// </summary>
    public decimal LineTotal { get; set; }

    /// <summary>Per-line tax snapshot, same principle as UnitPrice/Discount:
    /// copied from the product at quote time so the printed sheet shows the
    /// rate the operator saw. Never part of
    /// <see cref="Quotation.Total"/> (VAT-inclusive, Money.cs principle).</summary>
    public string? TaxName { get; set; }
    /// <summary>
    /// TaxAmount is the tax already contained in the VAT-inclusive LineTotal and is never added on
    /// top of it.
    /// </summary>
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
}
