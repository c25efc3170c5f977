using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;
using ZalveRex.Api.Sales;

namespace ZalveRex.Api.Bar;

/// <summary>
/// The room's books: a time claimed, and the deposit that keeps it. The times are a guideline: a booking is
/// charged at least until it ends, while the charge keeps counting past it.
/// </summary>
public sealed class BarRoomBooking
{
    public const int NameMaxLength = 100;
    public const int PhoneMaxLength = 40;
    public const int NoteMaxLength = 300;
    public const int CustomerNameMaxLength = NameMaxLength;
    public const int CancelReasonMaxLength = 300;
    public const int DepositReferenceMaxLength = 120;

    [Key] public Guid Id { get; set; }

    /// <summary>The human number on the sheet ("BK-1042"), continuous independent of trading days.</summary>
    public long Number { get; set; }

    /// <summary>
    /// The room booked, matched against BarRoom.TableId when the hire is priced.
    /// </summary>
    public Guid TableId { get; set; }
    public BarTable? Table { get; set; }

    [MaxLength(NameMaxLength)] public string CustomerName { get; set; } = "";
    [MaxLength(PhoneMaxLength)] public string? Phone { get; set; }

    /// <summary>How many will use the room. Informational (a table can be shared); kept because bookings are made by people.</summary>
    public int? Guests { get; set; }

    [MaxLength(NoteMaxLength)] public string? Note { get; set; }

    /// <summary>
    /// A booked hire is charged from StartsAt even when the guest arrived earlier, and at least
    /// until EndsAt even when they leave sooner.
    /// </summary>
    public DateTimeOffset StartsAt { get; set; }
    public DateTimeOffset EndsAt { get; set; }

    /// <summary>
    /// Closing a tab moves a CheckedIn booking to Completed; other statuses are left as they are.
    /// </summary>
    public BookingStatus Status { get; set; }

    /// <summary>The deposit promised, separate from what was paid: a promise can lapse, and so can its refund.</summary>
    public decimal Deposit { get; set; }

    /// <summary>How the deposit was paid. Null while it is only promised.</summary>
    public PaymentMethod? DepositMethod { get; set; }

    [MaxLength(DepositReferenceMaxLength)] public string? DepositReference { get; set; }

    public DateTimeOffset? DepositReceivedAt { get; set; }

    /// <summary>
    /// Filled together with DepositReceivedAt when the deposit is taken.
    /// </summary>
    public Guid? DepositReceivedByUserId { get; set; }

    /// <summary>
    /// The sale that took the money. When this is set the deposit has been PAID. Null with
    /// <see cref="Deposit"/>&gt;0 means promised-not-paid.
    /// </summary>
    public Guid? DepositSaleId { get; set; }

    /// <summary>The tab the hire is charged to once the guest is there.</summary>
    public Guid? TabId { get; set; }

    public Guid? CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>Why it was cancelled or refunded. A book with no why is unanswerable.</summary>
    [MaxLength(CancelReasonMaxLength)] public string? CancelReason { get; set; }

    /// <summary>True when a deposit was promised but never taken.</summary>
    public bool DepositOpen => Deposit > 0m && DepositSaleId is null;
}
