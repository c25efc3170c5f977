namespace ZalveRex.Api.Inventory;

/// <summary>
/// One stock movement. What we have on hand is the sum of these, never a stored number —
/// so a sale, a refund, a purchase, and a count each simply append a row, and the count you need is
/// always one aggregate away.
/// </summary>
public sealed class StockMovement
{
    /// <summary>Maximum length of <see cref="Reason"/>.</summary>
    public const int ReasonMaxLength = 255;

    public Guid Id { get; set; }

    /// <summary>
    /// Required on every row; on-hand is grouped by this id.
    /// </summary>
    public Guid ProductId { get; set; }

    /// <summary>
    /// Kept separately from ReasonCode so a display name can still be chosen when no known code is
    /// stored.
    /// </summary>
    public StockMovementType Type { get; set; }

    /// <summary>Signed: a sale is negative, a refund or purchase positive, a count correction either.</summary>
    public decimal Quantity { get; set; }

    /// <summary>A typed / custom remark (capped at <see cref="ReasonMaxLength"/>).</summary>
    public string? Reason { get; set; }

    /// <summary>Which predefined reason was picked (<see cref="StockReason.Code"/>), or <i>null</i> for
    /// a custom one — so reports group on the code, not on the displayed text
    /// (see <see cref="StockReasons.NameFor"/>).</summary>
    public string? ReasonCode { get; set; }

    public Guid? SaleId { get; set; }

    public Guid? TabId { get; set; }

    public Guid? PurchaseId { get; set; }

    /// <summary>The shop this movement happened in; stock is counted per shop.</summary>
    public Guid? ShopId { get; set; }

    /// <summary>
    /// Null when no user is recorded against the movement.
    /// </summary>
    public Guid? UserId { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
}
