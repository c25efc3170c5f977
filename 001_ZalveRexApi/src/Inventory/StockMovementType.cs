/*
 * Declares three stock movement types; Receipt is zero, the enum's default value.
 */
namespace ZalveRex.Api.Inventory;

public enum StockMovementType
{
    Receipt = 0,
    Adjustment = 1,
    Sale = 2,
}
