namespace ZalveRex.Api.Inventory;

/// <summary>
/// One predefined stock-change reason: the code, a display name, and the direction a correction
/// recorded under it moves stock in.
/// </summary>
/// <param name="Direction">-1 = stock comes off, 1 = goes on, 0 = the signed amount typed ("count correction").</param>
/// <param name="IsManual">Offered for manual stock changes; the rest are recorded by the flows that
/// own them (sales, returns, tabs).</param>
/// <param name="Type">The movement kind the correction records.</param>
/// <param name="NoteRequired">The remark must be typed.</param>
public sealed record StockReason(
    string Code,
    string Name,
    int Direction,
    bool IsManual,
    StockMovementType Type,
    bool NoteRequired);

/// <summary>
/// The shared list of stock-change reasons, so a name or category change is one edit here.
/// </summary>
public static class StockReasons
{
    /// <summary>
    /// Purchase and GoodsReceived share a direction and type and differ only in code and name.
    /// </summary>
    public static readonly StockReason Purchase = new("Purchase", "Purchase", Direction: 1, IsManual: true, StockMovementType.Receipt, NoteRequired: false);
    public static readonly StockReason GoodsReceived = new("GoodsReceived", "Goods Received", Direction: 1, IsManual: true, StockMovementType.Receipt, NoteRequired: false);
    public static readonly StockReason RefundIn = new("RefundIn", "Refund (IN)", Direction: 1, IsManual: true, StockMovementType.Receipt, NoteRequired: false);
    public static readonly StockReason Sale = new("Sale", "Sale", Direction: -1, IsManual: false, StockMovementType.Sale, NoteRequired: false);
    /// <summary>
    /// Takes stock off but is recorded as an Adjustment, not as a Sale.
    /// </summary>
    public static readonly StockReason RefundOut = new("RefundOut", "Refund (OUT)", Direction: -1, IsManual: true, StockMovementType.Adjustment, NoteRequired: false);
    public static readonly StockReason Breakage = new("Breakage", "Breakage", Direction: -1, IsManual: true, StockMovementType.Adjustment, NoteRequired: false);
    public static readonly StockReason OutOfStock = new("OutOfStock", "Out of Stock", Direction: -1, IsManual: true, StockMovementType.Adjustment, NoteRequired: false);
    /// <summary>
    /// The code "Return" differs from the field name, so lookups and stored rows use "Return".
    /// </summary>
    public static readonly StockReason CustomerReturn = new("Return", "Customer return", Direction: 1, IsManual: false, StockMovementType.Receipt, NoteRequired: false);
    // What the system records when a tab line is voided — automatic, not picked.
    public static readonly StockReason TabVoid = new("TabVoid", "Void on tab", Direction: 1, IsManual: false, StockMovementType.Adjustment, NoteRequired: false);
    /// <summary>
    /// Direction 0 means the typed amount keeps its own sign, and a remark is required because this
    /// is the only reason with NoteRequired set.
    /// </summary>
    public static readonly StockReason CountCorrection = new("CountCorrection", "Count correction", Direction: 0, IsManual: true, StockMovementType.Adjustment, NoteRequired: true);
    public static readonly StockReason Damaged = new("Damaged", "Damaged", Direction: -1, IsManual: true, StockMovementType.Adjustment, NoteRequired: false);
    public static readonly StockReason Expired = new("Expired", "Expired", Direction: -1, IsManual: true, StockMovementType.Adjustment, NoteRequired: false);
    public static readonly StockReason Missing = new("Missing", "Missing (not found)", Direction: -1, IsManual: true, StockMovementType.Adjustment, NoteRequired: false);
    public static readonly StockReason Found = new("Found", "Found", Direction: 1, IsManual: true, StockMovementType.Adjustment, NoteRequired: false);

    /// <summary>
    /// Find returns the first match in this order, so codes must stay unique ignoring case. The
    /// order here is not the declaration order.
    /// </summary>
    public static readonly IReadOnlyList<StockReason> All = new[]
    {
        Purchase, GoodsReceived, RefundIn, Sale, CustomerReturn, RefundOut, Breakage, OutOfStock,
        CountCorrection, TabVoid, Damaged, Expired, Missing, Found,
    };

    /// <summary>The reason for a code (case-insensitive), or null for an unknown or blank one.</summary>
    public static StockReason? Find(string? code) =>
        All.FirstOrDefault(r => string.Equals(r.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The display name for a movement's reason code; without a known code, a name by
    /// movement type.</summary>
    public static string NameFor(string? code, StockMovementType type) =>
        Find(code)?.Name ?? type switch
        {
            StockMovementType.Receipt => GoodsReceived.Name,
            StockMovementType.Sale => Sale.Name,
            _ => "Adjustment",
        };
}
