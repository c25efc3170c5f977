using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZalveRex.Api.Sales;

namespace ZalveRex.Api.Staff;

/// <summary>
/// A shop <c>handover</c>: a clerk sends a till <c>float</c> or a scan-
/// to-pay <c>float</c> to the next clerk. The recipient sees it as a
/// pending transfer until they confirm or reject it; only accepted
/// transfers count as money they now hold.
/// </summary>
public sealed class Handover
{
    public const int NoteMaxLength = 200;
    public const int LabelMaxLength = 80;

    public Guid Id { get; set; }

    // The shop the handover belongs to. Null = main shop.
    public Guid? ShopId { get; set; }

    public Guid FromUserId { get; set; }

    public Guid ToUserId { get; set; }

    /// <summary>
    /// Whole currency units only: numeric(12,0) stores no fractional part, up to twelve digits.
    /// </summary>
    [Column(TypeName = "numeric(12,0)")]
    public decimal Amount { get; set; }

    [MaxLength(NoteMaxLength)]
    public string? Note { get; set; }

    /// <summary>
    /// Answering a handover should set AnsweredAt alongside the new status, and AnswerNote when it
    /// is rejected.
    /// </summary>
    public HandoverStatus Status { get; set; }

    public DateTimeOffset SentAt { get; set; }

    public DateTimeOffset? AnsweredAt { get; set; }

    /// <summary>
    /// Why the handover was rejected.
    /// </summary>
    [MaxLength(NoteMaxLength)]
    public string? AnswerNote { get; set; }

    public PaymentMethod Method { get; set; }

    /// <summary>
    /// Which phone number the mobile-money float belongs to:
    /// <c>true</c>
    /// = the company's own number; <c>false</c> = the till's number. Meaningless for cash floats.
    /// </summary>
    public bool OwnNumber { get; set; }

    /// <summary>
    /// A reference longer than 60 characters is refused by validation.
    /// </summary>
    [MaxLength(60)]
    public string? Reference { get; set; }

    /// <summary>
    /// The open tab whose pool is handed to the next clerk.
    /// Null for ordinary cash/scan-to-pay floats.
    /// </summary>
    public Guid? TabId { get; set; }

    /// <summary>
    /// The sale a float hand-over belongs to. Null when there is none.
    /// </summary>
    public Guid? SaleId { get; set; }

    /// <summary>
    /// A short display text, at most LabelMaxLength (80) characters.
    /// </summary>
    [MaxLength(LabelMaxLength)]
    public string? Label { get; set; }
}
