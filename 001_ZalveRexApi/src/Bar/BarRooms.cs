using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Bar;

/// <summary>
/// One row per bookable room. The hire is charged through a catalog product, so the order on the tab, the bill,
/// the till and reprints all show the room's name. The product is a SERVICE, because a bill nobody stocked should
/// not stop the room being charged for.
/// </summary>
public sealed class BarRoom
{
    /// <summary>
    /// The room is keyed by its table, so a table has at most one room row and RoomPricing finds it
    /// by the tab's table.
    /// </summary>
    [Key] public Guid TableId { get; set; }

    /// <summary>The hire product. Created for the room when it is blank, so there is always a rate to charge.</summary>
    public Guid ProductId { get; set; }

    /// <summary>
    /// Picks which of BlockHours or RoundUpMinutes is read; the other setting is ignored.
    /// </summary>
    public RoomChargeMode ChargeMode { get; set; }

    /// <summary>What one block costs: per <see cref="BlockHours"/> for PerBlock, per hour for PerHour.</summary>
    public decimal Rate { get; set; }

    /// <summary>PerBlock only: how long one block lasts. Default three hours: a booking, then any overrun is a block.</summary>
    public decimal BlockHours { get; set; } = 3m;

    /// <summary>PerHour only: time rounds up to this many minutes (60 = whole hours).</summary>
    public int RoundUpMinutes { get; set; } = 60;

    /// <summary>Spend that lands at or above this switches the fee off. 0 means the room is never free.</summary>
    public decimal MinimumSpend { get; set; }

    /// <summary>
    /// Only read when MinimumSpend is above zero and spend falls short of it.
    /// </summary>
    public ShortfallRule BelowMinimum { get; set; }

    /// <summary>Free text for anything the modes do not say, such as "3 h blocks from 18:00".</summary>
    [MaxLength(400)]
    public string? Notes { get; set; }
}
