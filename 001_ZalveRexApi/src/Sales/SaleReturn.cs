namespace ZalveRex.Api.Sales;

/// <summary>
/// A credit note (sales return) — a reversal of (part of) a posted sale, with its lines.
/// </summary>
public sealed class SaleReturn
{
    public Guid Id { get; set; }

    /// <summary>Human-facing sequence number.</summary>
    public long Number { get; set; }

    public Guid SaleId { get; set; }
    /// <summary>
    /// null! only quiets the nullable warning; this stays null unless the query loads the sale.
    /// </summary>
    public Sale Sale { get; set; } = null!;

    public Guid? ShopId { get; set; }

    /// <summary>The operator who confirmed it.</summary>
    public Guid? UserId { get; set; }

    /// <summary>The person who <b>approved</b> this return — distinct from the operator who confirmed it.</summary>
    public Guid? ApprovedByUserId { get; set; }

    /// <summary>
    /// With Npgsql this maps to timestamptz, which only accepts a zero offset on write, so set it
    /// in UTC.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>A note on the return's reason, up to <see cref="NoteMaxLength"/> chars.</summary>
    public string? Note { get; set; }
    /// <summary>The max length of <see cref="Note"/>.</summary>
    public const int NoteMaxLength = 300;

    /// <summary>
    /// The return-reason code picked from <see cref="ReturnReasons"/>. Stored as the CODE; the label
    /// comes from <see cref="ReturnReasons.NameOf"/>.
    /// </summary>
    public string ReasonCode { get; set; } = "";

    /// <summary>The returned value (line sum, tax inclusive).</summary>
    public decimal Total { get; set; }

    /// <summary>The VAT portion of <see cref="Total"/>.</summary>
    public decimal TaxTotal { get; set; }

    public decimal OffAccount { get; set; }

    /// <summary>
    /// Starts empty so lines can be added to a new return without a null check.
    /// </summary>
    public List<SaleReturnLine> Lines { get; set; } = [];
}

public sealed class SaleReturnLine
{
    public Guid Id { get; set; }
    /// <summary>
    /// Foreign key to the owning SaleReturn.Id.
    /// </summary>
    public Guid ReturnId { get; set; }

    /// <summary>The original sale line this returns.</summary>
    public Guid SaleLineId { get; set; }

    /// <summary>Snapshots of the sold line, so the credit note reads without chasing the source line.</summary>
    public Guid ProductId { get; set; }
    public string Sku { get; set; } = "";
    public string ProductName { get; set; } = "";
    public bool IsService { get; set; }

    /// <summary>
    /// Copied from the sold line at the time of return, like the snapshots above.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }
    /// <summary>
    /// Stored as sold rather than recomputed, so later price or tax changes never alter an issued
    /// credit note.
    /// </summary>
    public decimal LineTotal { get; set; }
    public string? TaxName { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }

    /// <summary>Put the quantity back into stock?</summary>
    public bool Restock { get; set; }
}
