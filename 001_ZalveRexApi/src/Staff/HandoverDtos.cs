namespace ZalveRex.Api.Staff;

/// <summary>Money sent to another cashier's account.</summary>
public sealed record SendHandoverRequest(
    /// <summary>Who the money is sent to.</summary>
    Guid? ToUserId,
    /// <summary>How much — a whole-shilling float has no fractions.</summary>
    decimal? Amount,
    /// <summary>Why — required, so a dispute always has a story behind it.</summary>
    string Note,
    string? Method = null,
    bool OwnNumber = false,
    string? Reference = null,
    Guid? TabId = null,
    Guid? SaleId = null,
    string? Label = null);

/// <summary>What the recipient writes when answering a handover.</summary>
public sealed record AnswerHandoverRequest(
    /// <summary>Optional: why it was declined, or a note on the receipt.</summary>
    string? Note);

/// <summary>A handover and where it stands.</summary>
public sealed record HandoverResponse(
    Guid Id,
    Guid FromUserId,
    string FromName,
    Guid ToUserId,
    string ToName,
    decimal Amount,
    string Note,
    /// <summary>Pending, Accepted, or Declined.</summary>
    string Status,
    DateTimeOffset SentAt,
    DateTimeOffset? AnsweredAt,
    string? AnswerNote,
    string Method = "Cash",
    bool OwnNumber = false,
    string? Reference = null,
    Guid? TabId = null,
    string? Label = null,
    long? TabNumber = null);
