/*
 * Holds booking data: BookingDto carries a stored reservation plus display strings derived from
 * its fields, and SaveBookingDto carries only the caller-supplied fields, without id, number,
 * status, tab or audit fields.
 */
namespace ZalveRex.Services;

/// <summary>A reservation for a table.</summary>
public sealed record BookingDto(
    Guid Id,
    long Number,
    Guid TableId,
    string RoomName,
    string CustomerName,
    string? Phone,
    int? Guests,
    string? Note,
    DateTimeOffset StartsAt,
    DateTimeOffset EndsAt,
    string Status,
    decimal Deposit,
    string? DepositMethod,
    string? DepositReference,
    DateTimeOffset? DepositReceivedAt,
    bool DepositUsed,
    Guid? TabId,
    string? CancelReason,
    string? CreatedBy)
{
    /// <summary>
    /// Both ends are converted to the local zone, but only the start shows a day, so a booking
    /// crossing midnight shows no end date.
    /// </summary>
    public string TimeText =>
        $"{StartsAt.ToLocalTime():ddd d MMM  HH:mm}-{EndsAt.ToLocalTime():HH:mm}";

    /// <summary>
    /// Empty when there is no deposit; a null method is passed to DisplayName as an empty string.
    /// </summary>
    public string DepositText =>
        Deposit > 0
            ? $"K {Deposit:N2} {PaymentMethods.DisplayName(DepositMethod ?? "")}"
              + (DepositUsed ? " (counted)" : "")
            : "";

    /// <summary>
    /// Only these two statuses get spaced wording; any other status shows as stored.
    /// </summary>
    public string StatusText => Status switch
    {
        "CheckedIn" => "Checked in",
        "NoShow" => "No-show",
        _ => Status
    };

    /// <summary>
    /// An exact, case-sensitive match on the stored status.
    /// </summary>
    public bool IsBooked => Status == "Booked";
}

public sealed record SaveBookingDto(
    Guid TableId,
    string CustomerName,
    string? Phone,
    int? Guests,
    string? Note,
    DateTimeOffset StartsAt,
    DateTimeOffset EndsAt,
    decimal Deposit,
    string? DepositMethod,
    string? DepositReference);
