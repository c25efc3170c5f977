using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Sales;

namespace ZalveRex.Api.Bar;

/// <summary>
/// Food that has to be cooked, ordered at the bar. It carries the lines as a manifest beside the
/// <see cref="Sale"/> that holds the money, and is what the kitchen prints a ticket from.
/// </summary>
public sealed class KitchenOrder
{
    public const int TitleMaxLength = 120;
    public const int NameMaxLength = 80;
    public const int PhoneMaxLength = 32;

    [Key] public Guid Id { get; set; }

    /// <summary>The human number on the ledger and the slip ("BO-1041"), continuous and independent of trading days.</summary>
    public long Number { get; set; }

    /// <summary>
    /// The kind of order; no rule here depends on it.
    /// </summary>
    public KitchenOrderKind Kind { get; set; }

    /// <summary>Optional, but printed loudest: a name is how a barman finds who the dish is for.</summary>
    [MaxLength(NameMaxLength)] public string? CustomerName { get; set; }
    [MaxLength(PhoneMaxLength)] public string? Phone { get; set; }

    /// <summary>The running tab these dishes will be eaten at, when the taker says so. Null is a standalone order.</summary>
    public Guid? TabId { get; set; }

    /// <summary>The round it went out under, snapshotted so it is still readable after the tab is gone.</summary>
    public int? Round { get; set; }

    /// <summary>The sale that carries the rows. Null while the order is not yet paid.</summary>
    public Guid? SaleId { get; set; }

    public KitchenOrderStatus Status { get; set; }

    public Guid? ShopId { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Null until the dish is marked ready; ServedAt is filled in the same way on serving.
    /// </summary>
    public DateTimeOffset? ReadyAt { get; set; }
    public DateTimeOffset? ServedAt { get; set; }
    public Guid? CollectedByUserId { get; set; }
    /// <summary>
    /// The ticket heading; no more than TitleMaxLength characters.
    /// </summary>
    [MaxLength(TitleMaxLength)] public string Title { get; set; } = "";

    /// <summary>The printed rows of the order, kept beside the sale, which is what the kitchen prints a ticket from.</summary>
    public List<KitchenOrderLine> Lines { get; set; } = [];
}

/// <summary>One printable row off a <see cref="KitchenOrder"/>'s manifest: no price, which is the kitchen's copy of the till's line.</summary>
public sealed class KitchenOrderLine
{
    /// <summary>
    /// Row key; OrderId ties the row to its KitchenOrder.
    /// </summary>
    public Guid Id { get; set; }
    public Guid OrderId { get; set; }

    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = "";
    /// <summary>
    /// Decimal so part portions can be recorded.
    /// </summary>
    public decimal Quantity { get; set; }

    /// <summary>The chosen modifications, joined onto the printed row rather than a second entry.</summary>
    public string? Choices { get; set; }
    /// <summary>
    /// Free text for the cook, printed as written next to the choices.
    /// </summary>
    public string? Note { get; set; }
}

/// <summary>One dish as the kitchen prints it.</summary>
public sealed record KitchenItem(Guid ProductId, string Name, decimal Quantity, string? Choices, string? Note);
