namespace ZalveRex.Api.Bar;

/// <summary>A product ordered onto a tab.</summary>
public sealed class BarTabLine
{
    /// <summary>
    /// Both limits become column lengths in BarModel.
    /// </summary>
    public const int NoteMaxLength = 200;
    public const int VoidReasonMaxLength = 200;

    public Guid Id { get; set; }

    public Guid TabId { get; set; }

    public Guid ProductId { get; set; }

    /// <summary>Snapshot of the product name — a rename must not rewrite the bill.</summary>
    public string ProductName { get; set; } = "";

    /// <summary>
    /// The database rejects zero or negative quantities via a check constraint; stored to three
    /// decimal places.
    /// </summary>
    public decimal Quantity { get; set; }

    /// <summary>
    /// Snapshot of the unit price <b>actually charged</b> — the happy-hour price when the line was
    /// added during a happy hour, the product list price otherwise.
    /// </summary>
    public decimal UnitPrice { get; set; }

    /// <summary>Whether <see cref="UnitPrice"/> was reduced because a happy hour was running.</summary>
    public bool IsHappyHour { get; set; }

    /// <summary>Whole-line note — "light ice".</summary>
    public string? Note { get; set; }

    /// <summary>Chosen modifier labels, kept as a string.</summary>
    public string? Choices { get; set; }

    /// <summary>Which round this line belongs to.</summary>
    public int Round { get; set; }

    public TabLineStatus Status { get; set; }

    /// <summary>
    /// Kept alongside UnitPrice so the happy-hour decision can be traced to the moment the line was
    /// added.
    /// </summary>
    public DateTimeOffset AddedAt { get; set; }

    public Guid? AddedByUserId { get; set; }

    /// <summary>The sale this line was invoiced under. Null until the tab closes.</summary>
    public Guid? SaleId { get; set; }

    /// <summary>Why the line was voided. Null while the line is active.</summary>
    public string? VoidReason { get; set; }

    public DateTimeOffset? VoidedAt { get; set; }

    /// <summary>
    /// Set together with VoidedAt and VoidReason when a line is voided.
    /// </summary>
    public Guid? VoidedByUserId { get; set; }

    /// <summary>Rounded to two places, midpoint away from zero.</summary>
    public decimal LineTotal => Math.Round(Quantity * UnitPrice, 2, MidpointRounding.AwayFromZero);
}
