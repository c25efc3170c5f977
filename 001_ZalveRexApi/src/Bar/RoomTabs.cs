using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Bar;

/// <summary>
/// A hired room is a tab. The charge is a time charge plus a drink minimum, computed at the moment somebody goes
/// to close the tab. The charging itself is made by the caller inside the transaction that takes the payment;
/// this class only decides whether the tab may close, and completes a checked-in booking when it does.
/// </summary>
public static class RoomTabs
{
    /// <summary>
    /// The message to show instead of closing, or null when the tab may close. Computes the fee for the moment of
    /// closing; charging an owed fee is the caller's job, in the close's own transaction
    /// (<paramref name="roomChargedNow"/>). An unpaid hire is never written off.
    /// </summary>
    public static async Task<string?> SettleOnCloseAsync(DaltanoDbContext db, BarTab tab, DateTimeOffset now, bool roomChargedNow, CancellationToken ct)
    {
        // When the caller charged the room in this close, no check is made and the fee is never
        // recomputed.
        if (!roomChargedNow)
        {
            var owed = await RoomPricing.ForTabAsync(db, tab, now, ct);
            // Any positive charge blocks the close, so an unpaid hire can't be closed away.
            if (owed is { Charge: > 0m })
                return $"The room hire is still to pay: K {owed.Charge:N2} for {owed.RoomName}, {owed.From.ToLocalTime():HH:mm} to {owed.To.ToLocalTime():HH:mm} ({owed.TimeText}). Press Pay all on the tab to charge it.";

            // Nothing owed: mark the room settled at zero so the fee is never computed afresh.
            if (owed is not null)
            {
                // Marks the room settled so later calls to ForTabAsync return null.
                tab.RoomChargedAt = now;
                tab.RoomCharge = 0m;
            }
        }

        // The booking is read tracked so the status change is saved with the caller's close.
        if (tab.BookingId is { } bookingId && await db.BarRoomBookings.FirstOrDefaultAsync(b => b.Id == bookingId, ct) is { Status: BookingStatus.CheckedIn } booking)
            booking.Status = BookingStatus.Completed;
        return null;
    }
}
