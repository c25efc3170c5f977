using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZalveRex.Api.Sales;

namespace ZalveRex.Api.Staff;

/// <summary>
/// A <c>tip</c> handed to the staff in the middle of a serve. Tips are OFF the till: the customer pays the
/// item price through the normal <c>Sale</c> and hands the tip over separately; the shop never rings it.
/// This entity exists so Admin can see who took how much when. The rows are shop data (see <c>Handover</c>
/// for the pattern).
/// </summary>
public sealed class Tip
{
    public const int NoteMaxLength = 200;

    public Guid Id { get; set; }

    // Shop-scoped. Null = main shop.
    public Guid? ShopId { get; set; }

    /// <summary>
    /// The clerk who RECEIVED the tip.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Same whole-unit scale as Handover.Amount, so tips and floats can be summed together.
    /// </summary>
    [Column(TypeName = "numeric(12,0)")]
    public decimal Amount { get; set; }

    public PaymentMethod Method { get; set; }

    /// <summary>
    /// The sale the tip was parked with — OPTIONAL: a standalone tip has none.
    /// </summary>
    public Guid? SaleId { get; set; }

    [MaxLength(NoteMaxLength)]
    public string? Note { get; set; }

    /// <summary>
    /// Set when the tip is recorded; it orders tips in Admin's view of who took how much when.
    /// </summary>
    public DateTimeOffset ReceivedAt { get; set; }

    /// <summary>
    /// Set when the tip is paid out to the staff member.
    /// </summary>
    public DateTimeOffset? PaidOutAt { get; set; }

    /// <summary>
    /// Set together with PaidOutAt; null while the tip is unpaid.
    /// </summary>
    public Guid? PaidOutByUserId { get; set; }
}
