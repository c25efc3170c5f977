using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Bar;

/// <summary>
/// What the hire is worth at a given moment, as one line and with the reasoning wherever it is needed.
///
/// The room is a time charge plus a drink minimum together, and the pair only reads true if the arithmetic is
/// shown and reprintable: "hire K 200, bar K 340, minimum met, fee waived".
/// </summary>
public sealed record RoomCharge(
    Guid TableId, string RoomName, Guid ProductId,
    DateTimeOffset From, DateTimeOffset To, string TimeText,
    decimal Fee, decimal Spend, decimal MinimumSpend, decimal Charge, bool Waived, string Explanation);

/// <summary>
/// The time arithmetic. It is a static over values, not a service over the database, because the open screens,
/// the close of the tab and the report must all agree to the kwacha — and there must be no second copy to drift.
/// </summary>
public static class RoomPricing
{
    /// <summary>
    /// Computes the hire as it stands at <paramref name="now"/>, from timestamps the bar already keeps: when the
    /// guest sat down (or, for a booking, when it began - the block starts at the time promised, so an early
    /// arrival does not buy extra blocks) and "now", still counting past any end.
    ///
    /// PerBlock: one block for each started block of time. PerHour: the real span, rounded up to the room's unit.
    ///
    /// The drink minimum is then applied to what is actually spent: the room is free only once the bar has earned it.
    /// </summary>
    public static RoomCharge Compute(BarRoom room, string roomName, BarTab tab, BarRoomBooking? booking, DateTimeOffset now, decimal spend)
    {
        // Start time preference: the booking start, then when the room was started on the tab,
        // then when the tab opened.
        var started = booking?.StartsAt ?? tab.RoomStartedAt ?? tab.OpenedAt;
        // An unfinished booking is billed to its end; after the end, the clock runs on to now.
        var ended = booking is not null && booking.EndsAt > now ? booking.EndsAt : now;
        // Rounds up and never drops below one minute, so even a zero or negative span (a booking
        // starting after now) bills one unit.
        var minutesUsed = Math.Max(1, (int)Math.Ceiling((ended - started).TotalMinutes));

        decimal fee;
        string time;
        if (room.ChargeMode == RoomChargeMode.PerBlock)
        {
            // A block is never shorter than 15 minutes; BlockHours 3 gives 180, while 0.1 would
            // give 6 and is raised to 15.
            var blockMinutes = (int)Math.Max(15m, room.BlockHours * 60m);
            // Every started block counts: 190 minutes over 180-minute blocks is 2 blocks.
            var blocks = (int)Math.Ceiling(minutesUsed / (decimal)blockMinutes);
            fee = Money.Round(room.Rate * blocks);
            time = $"{blocks} x {room.BlockHours:0.##} h";
        }
        else
        {
            // Round-up units outside 15 to 60 are pulled back into range, so 0 becomes 15 and 90
            // becomes 60.
            var unit = Math.Clamp(room.RoundUpMinutes, 15, 60);
            // 70 minutes with a 30-minute unit rounds to 90.
            var rounded = (int)Math.Ceiling(minutesUsed / (decimal)unit) * unit;
            // Rate is per hour: 90 minutes at K 100 is K 150.
            fee = Money.Round(room.Rate * rounded / 60m);
            time = rounded % 60 == 0 ? $"{rounded / 60} h" : $"{rounded / 60} h {rounded % 60} min";
        }

        bool waived = false;
        decimal charge;
        string explanation;
        // A zero or negative minimum turns waiving off, so the full fee is always charged.
        if (room.MinimumSpend <= 0m)
        {
            charge = fee;
            explanation = $"{roomName}: {time}, K {fee:N2}.";
        }
        else if (spend >= room.MinimumSpend)
        {
            charge = 0m;
            waived = true;
            explanation = $"{roomName}: free. K {spend:N2} spent, the minimum is K {room.MinimumSpend:N2} (room fee K {fee:N2} waived).";
        }
        else if (room.BelowMinimum == ShortfallRule.Shortfall)
        {
            var shortfall = room.MinimumSpend - spend;
            // The charge is the smaller of fee and shortfall: fee K 200, minimum K 500, spend K
            // 340 charges K 160. With a zero fee the whole shortfall is charged.
            charge = fee > 0m ? Math.Min(fee, shortfall) : shortfall;
            explanation = $"{roomName}: K {spend:N2} spent of the K {room.MinimumSpend:N2} minimum; the shortfall K {charge:N2} is charged.";
        }
        else
        {
            charge = fee;
            explanation = $"{roomName}: K {spend:N2} spent of the K {room.MinimumSpend:N2} minimum, so the room fee is charged ({time}, K {fee:N2}).";
        }

        return new RoomCharge(room.TableId, roomName, room.ProductId, started, ended, time, fee, spend, room.MinimumSpend, Money.Round(charge), waived, explanation);
    }

    /// <summary>The minimum is measured on what is actually off the tab, never on pours that were voided.</summary>
    public static decimal Spend(BarTab tab) => tab.Lines.Where(l => l.Status != TabLineStatus.Void).Sum(l => l.LineTotal);

    /// <summary>Loads the room charge for a tab, or null when the tab is not a hired room any more.</summary>
    public static async Task<RoomCharge?> ForTabAsync(DaltanoDbContext db, BarTab tab, DateTimeOffset now, CancellationToken ct)
    {
        // A tab with RoomChargedAt set has already had its fee fixed, so it is never priced again.
        if (tab.TableId is not { } tableId || tab.RoomChargedAt is not null) return null; // never fold a closed tab's fee afresh

        var room = await db.BarRooms.AsNoTracking().FirstOrDefaultAsync(r => r.TableId == tableId, ct);
        if (room is null) return null;

        // The table name is queried only when the navigation is not loaded; FirstAsync throws when
        // the table row is missing.
        var name = tab.Table?.Name ?? await db.BarTables.Where(t => t.Id == tableId).Select(t => t.Name).FirstAsync(ct);

        var bookingId = tab.BookingId;
        // Read untracked, so pricing never changes the booking.
        var booking = bookingId is null ? null : await db.BarRoomBookings.AsNoTracking().FirstOrDefaultAsync(b => b.Id == bookingId, ct);

        return Compute(room, name, tab, booking, now, Spend(tab));
    }

    /// <summary>
    /// Creates the hire product for a room that was saved without one, SKU derived from the room name. A service,
    /// so it is never stocked.
    /// </summary>
    public static async Task<Product> CreateProductAsync(DaltanoDbContext db, string roomName, decimal rate, CancellationToken ct)
    {
        // A SKU only has to be a unique key: derive it from the room ("ROOM-POOLTABLE1") and number it on a
        // collision rather than asking the barman for one.
        var baseSku = "ROOM-" + new string(roomName.ToUpperInvariant().Where(char.IsLetterOrDigit).Take(12).ToArray());
        // Numbers the SKU on a clash: ROOM-BAR, then ROOM-BAR-2, ROOM-BAR-3, until one is free.
        var sku = baseSku;
        // Only saved products are checked, so two rooms created in one unsaved batch can end up
        // with the same SKU.
        for (var n = 2; await db.Products.AnyAsync(p => p.Sku == sku, ct); n++) sku = $"{baseSku}-{n}";

        var now = DateTimeOffset.UtcNow;
        var product = new Product
        {
            Id = Guid.CreateVersion7(),
            Sku = sku,
            Name = "Room hire: " + roomName,
            UnitPrice = rate,
            IsService = true, // never stocked by design: no count to drift
            IsActive = true,
            CreatedAt = now,
            UpdatedAt = now,
        };
        // Only added to the context; the caller saves it and assigns it to the room.
        db.Products.Add(product);
        return product;
    }
}
