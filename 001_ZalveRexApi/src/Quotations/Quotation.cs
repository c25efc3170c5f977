using ZalveRex.Api.Customers;

namespace ZalveRex.Api.Quotations;

/// <summary>
/// A quotation (estimate). A commercial document only: it holds no stock,
/// reserves no LPG cylinder, writes no sales-ledger row, and cannot become a
/// sale through this table or any operation on it. Quotation number
/// allocation lives in QUOTATION ONLY — the receipt path's allocator is
/// never asked for a quotation, so the two series cannot share a number.
/// </summary>
public sealed class Quotation
{
    public const int CustomerNameMaxLength = 200;
    public const int NoteMaxLength = 500;

    // The saved customer tab's address and phone, captured on the quotation
    // itself and carried verbatim onto the printed sheet. These are the
    // customer's own details as recorded at quoting — a later change to the
    // Customer row never rewrites an outstanding quotation.
    public const int CustomerAddressMaxLength = 500;
    /// <summary>
    /// These limits are constants only; nothing shown here enforces them on assignment.
    /// </summary>
    public const int CustomerPhoneMaxLength = 50;

    public Guid Id { get; set; }

    /// <summary>
    /// Assigned at create, from QUOTATION ONLY — never the receipt number.
    /// </summary>
    public long Number { get; set; }

    /// <summary>The saved customer the sheet is printed to, when one was
    /// picked; null for a plain note the operator typed.</summary>
    public Guid? CustomerId { get; set; }
    /// <summary>
    /// The name, address and phone below are copied onto the quotation, so clearing or changing
    /// Customer never changes what the sheet prints.
    /// </summary>
    public Customer? Customer { get; set; }

    /// <summary>Snapshot, row speed. The receiving party's
    /// name, settled by the browser before submit (typed, else the named
    /// saved customer's). Required and non-blank — the handler rejects
    /// anything else.</summary>
    public string CustomerName { get; set; } = null!;

    /// <summary>The receiving party's address, settled by the browser before
    /// submit (typed, else the named saved customer's). Empty is valid — the
    /// sheet prints without it.</summary>
    public string? CustomerAddress { get; set; }

    /// <summary>The receiving party's phone, settled the same way as
    /// <see cref="CustomerAddress"/>. Empty is valid.</summary>
    public string? CustomerPhone { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    // Shop + operator of record, same enforcement as the sale path.
    public Guid? ShopId { get; set; }
    /// <summary>
    /// The quotation is valid until this point; it is a separate value from CreatedAt and is not
    /// derived from it here.
    /// </summary>
    public DateTimeOffset ValidUntil { get; set; }

    /// <summary>The prepared-by operator of record — the signed-in user.</summary>
    public Guid? UserId { get; set; }

    public string? Note { get; set; }

    // Stored, not recomputed — the sheet shows what was quoted even after a
    // product's price changes.
    public decimal Subtotal { get; set; }
    public decimal DiscountTotal { get; set; }
    /// <summary>
    /// Total is held separately from Subtotal and DiscountTotal and is not calculated from them on
    /// this type, so whatever sets them has to keep the three consistent.
    /// </summary>
    public decimal Total { get; set; }

    /// <summary>The quoted lines' tax, summed (see <see cref="Money.SumTax"/>
    /// — per line, the figure SaleLine stores). Stored, not recomputed: a
    /// product's tax rate changing after the quote was made never rewrites
    /// an outstanding sheet. Never included in <see cref="Total"/>.</summary>
    public decimal TaxTotal { get; set; }

    /// <summary>
    /// Lines defaults to an empty list, so a quotation built here never has a null Lines
    /// collection.
    /// </summary>
    public List<QuotationLine> Lines { get; set; } = [];
}
