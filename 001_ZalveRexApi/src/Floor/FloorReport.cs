using System;

namespace ZalveRex.Api.Floor;

/// <summary>
/// One row of the Floor Report: a problem with an article seen on the shop floor.
/// </summary>
public sealed class FloorReport
{
    /// <summary>
    /// Upper bound on Note's length in characters; nothing in this class enforces it, so the check
    /// has to happen wherever a report is filed.
    /// </summary>
    public const int NoteMaxLength = 300;
    /// <summary>
    /// 400 * 1024 = 409,600 bytes, the largest photo a report may carry.
    /// </summary>
    public const int MaxPhotoBytes = 400 * 1024;

    public Guid Id { get; set; }
    /// <summary>
    /// Nullable, so a report can be filed without naming a shop.
    /// </summary>
    public Guid? ShopId { get; set; }
    public Guid ProductId { get; set; }

    /// <summary>The article's unit price as filed.</summary>
    public decimal UnitPrice { get; set; }

    public FloorReportKind Kind { get; set; }
    public decimal? Quantity { get; set; }
    public decimal? SystemQuantity { get; set; }
    /// <summary>
    /// Null when the reporter wrote nothing.
    /// </summary>
    public string? Note { get; set; }
    public byte[]? Photo { get; set; }

    public FloorReportStatus Status { get; set; }
    public Guid ReportedByUserId { get; set; }
    public DateTimeOffset ReportedAt { get; set; }
    public Guid? AnsweredByUserId { get; set; }
    /// <summary>
    /// Null until the report has been answered.
    /// </summary>
    public DateTimeOffset? AnsweredAt { get; set; }
    public string? AnswerNote { get; set; }

    /// <summary>The quantity found, as it was written to storage; null when the answer
    /// did not change the stock.</summary>
    public decimal? AppliedQuantity { get; set; }

    /// <summary>The stock write the answer made for this report; null when not corrected.</summary>
    public Guid? StockMovementId { get; set; }

    /// <summary>True when the report asks for the stock to be corrected.</summary>
    public bool ChangesStock => Kind is not (FloorReportKind.MissingTag or FloorReportKind.EmptyShelf);

    /// <summary>The product's name, for display.</summary>
    public string ProductName { get; set; } = "";
}
