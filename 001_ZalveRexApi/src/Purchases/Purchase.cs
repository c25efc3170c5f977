/*
 * Data shapes for a purchase from a supplier. A Purchase holds header fields and a Total, owns a
 * list of PurchaseLine items, and collects SupplierPayment records. Each PurchaseLine and
 * SupplierPayment points back to its purchase through PurchaseId, and a SupplierPayment also does
 * so through its Purchase property.
 */
using ZalveRex.Api.Sales;
using ZalveRex.Api.Suppliers;

namespace ZalveRex.Api.Purchases;

public sealed class Purchase
{
    /// <summary>
    /// Upper bounds on the character length of Reference and Note.
    /// </summary>
    public const int ReferenceMaxLength = 100;
    public const int NoteMaxLength = 500;

    public Guid Id { get; set; }

    public long Number { get; set; }

    public Guid SupplierId { get; set; }

    /// <summary>
    /// The null! initializer only silences the nullable warning; the property holds null until
    /// something assigns it.
    /// </summary>
    public Supplier Supplier { get; set; } = null!;

    public Guid? ShopId { get; set; }

    public DateTimeOffset PurchaseDate { get; set; }

    public Guid? UserId { get; set; }

    public string? Reference { get; set; }

    public string? Note { get; set; }

    public decimal Total { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }

    public uint Version { get; set; }

    /// <summary>
    /// Both collections start empty rather than null, so callers can add to them or enumerate them
    /// without a null check.
    /// </summary>
    public List<PurchaseLine> Lines { get; set; } = [];

    public List<SupplierPayment> Payments { get; set; } = [];
}

public sealed class PurchaseLine
{
    public Guid Id { get; set; }

    public Guid PurchaseId { get; set; }

    public int LineNumber { get; set; }

    public Guid ProductId { get; set; }

    public string Sku { get; set; } = "";

    public string ProductName { get; set; } = "";

    public decimal Quantity { get; set; }

    public decimal UnitCost { get; set; }

    public decimal LineTotal { get; set; }

    public string? BatchNumber { get; set; }

    /// <summary>
    /// The batch's expiry date, or null when none was entered.
    /// </summary>
    public DateOnly? ExpiryDate { get; set; }
}

public sealed class SupplierPayment
{
    public Guid Id { get; set; }

    public Guid PurchaseId { get; set; }

    public Purchase Purchase { get; set; } = null!;

    public Guid? ShopId { get; set; }

    public Guid? UserId { get; set; }

    public PaymentMethod Method { get; set; }

    public decimal Amount { get; set; }

    public string? Reference { get; set; }

    public DateTimeOffset PaidAt { get; set; }
}
