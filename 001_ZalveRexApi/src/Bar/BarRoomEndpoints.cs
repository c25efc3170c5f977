/*
 * Lets staff set bar tables up as rooms for hire, book those rooms, check guests in and price the
 * room on the live bill. A room is a BarRoom row tied to an existing BarTable by the table's id.
 * Each new room also gets its own service product, created through RoomPricing. Check-in moves a
 * booking from Booked to CheckedIn and opens a BarTab that points back to the booking. Cancelling
 * can turn a kept deposit into a separate Sale, and from then on the deposit amount is locked for
 * later edits. The bill endpoint asks RoomPricing for the fee and returns any deposit that is
 * still open next to it.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;
using ZalveRex.Api.Sales;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Bar;

/// <summary>The bar's rooms for hire, and the bookings for them.</summary>
public static class BarRoomEndpoints
{
    public static void Map(RouteGroupBuilder bar)
    {
        bar.MapGet("/rooms", GetRoomsAsync);   // Cashiers too: they need to know what to charge for
        // Saving and deleting rooms need the "Admin" policy, while listing them does not.
        bar.MapPut("/rooms/{tableId:guid}", SaveRoomAsync).RequireAuthorization("Admin");
        bar.MapDelete("/rooms/{tableId:guid}", DeleteRoomAsync).RequireAuthorization("Admin");

        bar.MapGet("/bookings", GetBookingsAsync);
        // Create and edit share one handler: a null id adds a new booking, and the route id edits
        // an existing one.
        bar.MapPost("/bookings", (SaveBookingRequest r, HttpContext http, DaltanoDbContext db, CancellationToken ct)
            => SaveBookingAsync(null, r, http, db, ct));
        bar.MapPut("/bookings/{id:guid}", (Guid id, SaveBookingRequest r, HttpContext http, DaltanoDbContext db, CancellationToken ct)
            => SaveBookingAsync(id, r, http, db, ct));
        bar.MapPost("/bookings/{id:guid}/check-in", CheckInAsync);
        bar.MapPost("/bookings/{id:guid}/cancel", CancelBookingAsync);

        bar.MapGet("/tabs/{id:guid}/room-charge", GetRoomChargeAsync);   // What the bill page shows
    }

    // ---- Rooms -----------------------------------------------------------------------------

    private static async Task<IResult> GetRoomsAsync(DaltanoDbContext db, CancellationToken ct)
    {
        var rooms = await db.BarRooms.AsNoTracking().ToListAsync(ct);
        var ids = rooms.Select(r => r.TableId).ToList();
        // Each room's table is looked up by id, and rooms whose table row is missing are dropped
        // below.
        var tables = await db.BarTables.AsNoTracking().Where(t => ids.Contains(t.Id)).ToDictionaryAsync(t => t.Id, ct);
        // Only open tabs sitting on a room's table are loaded, so the list can show which rooms
        // are in use right now.
        var open = await db.BarTabs.AsNoTracking()
            .Where(t => t.Status == TabStatus.Open && t.TableId != null && ids.Contains(t.TableId.Value))
            .Select(t => new { t.Id, t.TableId, t.Number, t.Name }).ToListAsync(ct);

        return Results.Ok(rooms.Where(r => tables.ContainsKey(r.TableId)).Select(r =>
        {
            var table = tables[r.TableId];
            // If one room has more than one open tab, only the first in the loaded list is shown.
            var tab = open.FirstOrDefault(t => t.TableId == r.TableId);
            return ToResponse(r, table, tab?.Id, tab is null ? null : BarEndpoints.Title(tab.Number, table.Name, tab.Name));
        }).OrderBy(r => r.Name).ToList());
    }

    private static async Task<IResult> SaveRoomAsync(Guid tableId, SaveRoomRequest request, DaltanoDbContext db, CancellationToken ct)
    {
        var table = await db.BarTables.FirstOrDefaultAsync(t => t.Id == tableId, ct);
        if (table is null) return Results.NotFound(new { error = "Table not found." });

        var errors = new Dictionary<string, string[]>();
        // Enum.TryParse is called with ignoreCase true, so "perhour" is accepted as well as
        // "PerHour".
        if (!Enum.TryParse(request.ChargeMode, true, out RoomChargeMode mode)) errors["chargeMode"] = ["Charge per hour (PerHour) or per block (PerBlock)."];
        if (!Enum.TryParse(request.BelowMinimum, true, out ShortfallRule rule)) errors["belowMinimum"] = ["Below the minimum: FullFee or Shortfall."];
        // A null Rate makes the comparison false, so the check fails before `.Value` is read. The
        // same short-circuit guards MinimumSpend on the next line.
        if (!(request.Rate >= 0) || !Money.HasAtMostTwoDecimals(request.Rate!.Value)) errors["rate"] = ["Rate: 0 or more, e.g. 500."];
        if (!(request.MinimumSpend >= 0) || !Money.HasAtMostTwoDecimals(request.MinimumSpend!.Value)) errors["minimumSpend"] = ["Minimum spend: 0 (none) or more."];
        // A block length is required only in PerBlock mode. A null BlockHours fails the pattern,
        // so it is rejected.
        if (mode == RoomChargeMode.PerBlock && request.BlockHours is not (>= 0.25m and <= 24))
            errors["blockHours"] = ["Block length: between 0.25 and 24 hours."];
        // Rounding is checked only in PerHour mode, and it must be exactly 15, 30 or 60 minutes. A
        // null value is rejected.
        if (request.RoundUpMinutes is not (15 or 30 or 60) && mode == RoomChargeMode.PerHour)
            errors["roundUpMinutes"] = ["Round time up to 15, 30 or 60 minutes."];
        // A room with no rate and no minimum spend would charge nothing, so at least one of the
        // two must be above 0. This message replaces any earlier rate error.
        if (request.Rate == 0 && request.MinimumSpend == 0) errors["rate"] = ["Set a rate, a minimum spend, or both."];
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        var room = await db.BarRooms.FirstOrDefaultAsync(r => r.TableId == tableId, ct);
        // Only a new room gets a product. An existing room keeps its ProductId when it is edited.
        if (room is null)
        {
            // There has to be an item on the sale to sell — one service item per room.
            var product = await RoomPricing.CreateProductAsync(db, table.Name, request.Rate!.Value, ct);
            room = new BarRoom { TableId = tableId, ProductId = product.Id };
            db.BarRooms.Add(room);
        }

        room.ChargeMode = mode;
        room.Rate = request.Rate!.Value;
        // Leaving BlockHours or RoundUpMinutes out keeps the stored value. A room switched to
        // PerHour therefore still holds its old block length.
        room.BlockHours = request.BlockHours ?? room.BlockHours;
        room.RoundUpMinutes = request.RoundUpMinutes ?? room.RoundUpMinutes;
        room.MinimumSpend = request.MinimumSpend!.Value;
        room.BelowMinimum = rule;
        room.Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();

        await db.SaveChangesAsync(ct);
        // The response after a save carries no tab details, even if the room has an open tab.
        return Results.Ok(ToResponse(room, table, null, null));
    }

    private static async Task<IResult> DeleteRoomAsync(Guid tableId, DaltanoDbContext db, CancellationToken ct)
    {
        var room = await db.BarRooms.FirstOrDefaultAsync(r => r.TableId == tableId, ct);
        if (room is null) return Results.NotFound(new { error = "This table is not a room for hire." });
        // A room is not removed while a tab is open on it, or while it still has bookings in
        // Booked status. Only the BarRoom row is removed, and the table itself stays.
        if (await db.BarTabs.AnyAsync(t => t.TableId == tableId && t.Status == TabStatus.Open, ct))
            return Results.Conflict(new { error = "The room has an open tab. Close it first." });
        if (await db.BarRoomBookings.AnyAsync(b => b.TableId == tableId && b.Status == BookingStatus.Booked, ct))
            return Results.Conflict(new { error = "The room has bookings. Cancel them first." });
        db.BarRooms.Remove(room);
        await db.SaveChangesAsync(ct);
        return Results.NoContent();
    }

    private static RoomResponse ToResponse(BarRoom r, BarTable table, Guid? tabId, string? tabTitle)
    {
        // Builds the price summary shown to staff. For example, Rate 500 per block with BlockHours
        // 2 gives "K 500.00 per 2 h". A Rate of 0 or less gives "no fee".
        var basis = r.Rate <= 0 ? "no fee"
            : r.ChargeMode == RoomChargeMode.PerBlock ? $"K {r.Rate:N2} per {r.BlockHours:0.##} h"
            : $"K {r.Rate:N2} per hour";
        // The minimum-spend text is added to the end of the summary. For example, MinimumSpend
        // 1000 with the Shortfall rule adds "; free from K 1,000.00 spent, otherwise the
        // shortfall". A minimum of 0 adds nothing.
        var minimum = r.MinimumSpend <= 0 ? ""
            : r.BelowMinimum == ShortfallRule.Shortfall ? $"; free from K {r.MinimumSpend:N2} spent, otherwise the shortfall"
            : $"; free from K {r.MinimumSpend:N2} spent";
        return new RoomResponse(r.TableId, table.Name, table.Area, table.IsActive, r.ProductId, r.ChargeMode.ToString(), r.Rate,
            r.BlockHours, r.RoundUpMinutes, r.MinimumSpend, r.BelowMinimum.ToString(), r.Notes, tabId, tabTitle, basis + minimum);
    }

    // ---- Bookings --------------------------------------------------------------------------

    private static async Task<IResult> GetBookingsAsync(DateTimeOffset? from, DateTimeOffset? to, DaltanoDbContext db, CancellationToken ct)
    {
        // With no range given, the list starts at today's midnight UTC and runs for 31 days.
        var start = (from ?? new DateTimeOffset(DateTime.UtcNow.Date, TimeSpan.Zero)).ToUniversalTime();
        var end = (to ?? start.AddDays(31)).ToUniversalTime();

        // A booking that overlaps the window at all is included, even if it starts before the
        // window or ends after it. At most 500 bookings are returned, the earliest first.
        var bookings = await db.BarRoomBookings.AsNoTracking().Include(b => b.Table)
            .Where(b => b.StartsAt < end && b.EndsAt > start)
            .OrderBy(b => b.StartsAt).Take(500).ToListAsync(ct);

        // Who took each booking.
        var userIds = bookings.Select(booking => booking.CreatedByUserId).OfType<Guid>().Distinct().ToList();
        // Creator names are looked up in one query. A booking with no creator, or an unknown user,
        // shows no name.
        var names = await db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.DisplayName, ct);

        return Results.Ok(bookings.Select(b => ToResponse(b, names)).ToList());
    }

    private static async Task<IResult> SaveBookingAsync(Guid? id, SaveBookingRequest request, HttpContext http,
        DaltanoDbContext db, CancellationToken ct)
    {
        var errors = new Dictionary<string, string[]>();
        // Clean trims each text field, collapses runs of spaces and turns blank input into null.
        var name = Clean(request.CustomerName);
        var phone = Clean(request.Phone);
        var note = Clean(request.Note);
        var reference = Clean(request.DepositReference);
        var deposit = request.Deposit ?? 0;
        PaymentMethod? method = null;

        // The room must already exist as a BarRoom, not just as a table.
        if (request.TableId is null || !await db.BarRooms.AnyAsync(r => r.TableId == request.TableId, ct))
            errors["tableId"] = ["Choose a room."];
        if (name is null) errors["customerName"] = ["Who is the booking for?"];
        else if (name.Length > BarRoomBooking.CustomerNameMaxLength) errors["customerName"] = ["At most 100 characters."];
        if (phone is not null && phone.Length > BarRoomBooking.PhoneMaxLength) errors["phone"] = ["At most 40 characters."];
        if (note is not null && note.Length > BarRoomBooking.NoteMaxLength) errors["note"] = ["At most 300 characters."];
        // A missing start or end is reported under endsAt. Exactly 24 hours is allowed, and
        // anything longer is rejected.
        if (request.StartsAt is null || request.EndsAt is null || request.EndsAt <= request.StartsAt)
            errors["endsAt"] = ["The end must be after the start."];
        else if (request.EndsAt.Value - request.StartsAt.Value > TimeSpan.FromHours(24))
            errors["endsAt"] = ["A booking can be at most 24 hours."];
        if (deposit < 0 || !Money.HasAtMostTwoDecimals(deposit)) errors["deposit"] = ["Deposit: 0 or more."];
        // A deposit method is required only when the deposit is above 0. With no deposit, method
        // stays null.
        if (deposit > 0)
        {
            if (Enum.TryParse(request.DepositMethod, true, out PaymentMethod raw)) method = raw;
            else errors["depositMethod"] = ["How was the deposit paid: Cash, MobileMoney or Card?"];
        }
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        var now = DateTimeOffset.UtcNow;
        BarRoomBooking? booking;
        if (id is null)
        {
            // A new booking records who created it and when. These fields are never changed by
            // later edits.
            booking = new BarRoomBooking { Id = Guid.CreateVersion7(), CreatedAt = now, CreatedByUserId = CurrentUser.Id(http) };
            db.BarRoomBookings.Add(booking);
        }
        else
        {
            booking = await db.BarRoomBookings.FirstOrDefaultAsync(b => b.Id == id, ct);
            if (booking is null) return Results.NotFound(new { error = "Booking not found." });
            // Once a booking is checked in, cancelled or marked a no-show, it cannot be edited.
            if (booking.Status != BookingStatus.Booked)
                return Results.Conflict(new { error = "Only bookings not yet checked in can be changed." });
            // After a kept deposit has become a sale, the amount is fixed so the sale and the
            // booking agree. Other fields can still change.
            if (booking.DepositSaleId is not null && deposit != booking.Deposit)
                return Results.Conflict(new { error = "The deposit has already been counted in a sale." });
        }

        // No two bookings of the same room overlapping — "that slot is taken" the moment someone asks.
        var starts = request.StartsAt!.Value.ToUniversalTime();
        // Overlap counts only Booked and CheckedIn bookings and leaves this booking out.
        // Back-to-back slots are allowed: 18:00–20:00 and 20:00–22:00 do not clash. Returning here
        // skips SaveChangesAsync, so a newly added booking is not stored.
        var ends = request.EndsAt!.Value.ToUniversalTime();
        var clash = await db.BarRoomBookings.AsNoTracking().Include(b => b.Table)
            .Where(b => b.Id != booking.Id && b.TableId == request.TableId
                && (b.Status == BookingStatus.Booked || b.Status == BookingStatus.CheckedIn)
                && b.StartsAt < ends && b.EndsAt > starts)
            .FirstOrDefaultAsync(ct);
        // The clash message shows times in the server's local time zone.
        if (clash is not null)
            return Results.Conflict(new
            {
                error = $"{clash.Table?.Name} is already booked by {clash.CustomerName} from "
                    + $"{clash.StartsAt.ToLocalTime():d MMM HH:mm} to {clash.EndsAt.ToLocalTime():HH:mm}."
            });

        // A changed amount or method restamps who took the deposit and when. Dropping the deposit
        // to 0 clears both fields.
        if (deposit != booking.Deposit || method != booking.DepositMethod)
        {
            booking.DepositReceivedAt = deposit > 0 ? now : null;
            booking.DepositReceivedByUserId = deposit > 0 ? CurrentUser.Id(http) : null;
        }

        booking.TableId = request.TableId!.Value;
        booking.CustomerName = name!;
        booking.Phone = phone;
        // A guest count of 0 or less is stored as null.
        booking.Guests = request.Guests is > 0 ? request.Guests : null;
        booking.Note = note;
        booking.StartsAt = starts;
        booking.EndsAt = ends;
        booking.Deposit = deposit;
        // The method and reference are kept only while there is a deposit.
        booking.DepositMethod = deposit > 0 ? method : null;
        booking.DepositReference = deposit > 0 ? reference : null;

        await db.SaveChangesAsync(ct);
        // The table is reloaded so the response can show the room name. The creator name is left
        // empty here.
        booking.Table = await db.BarTables.FindAsync(new object[] { booking.TableId }, ct);
        return Results.Ok(ToResponse(booking, new Dictionary<Guid, string>()));
    }

    /// <summary>Seat the guest: open a tab on the room now, and remember how to bill it back to when they arrived.</summary>
    private static async Task<IResult> CheckInAsync(Guid id, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        // ShopContext either supplies the shop the tab belongs to or returns a refusal, which is
        // passed back unchanged.
        var (shopId, denied) = await ShopContext.ForWriteAsync(http, db, ct);
        if (denied is not null) return denied;

        var booking = await db.BarRoomBookings.Include(b => b.Table).FirstOrDefaultAsync(b => b.Id == id, ct);
        if (booking is null) return Results.NotFound(new { error = "Booking not found." });
        if (booking.Status != BookingStatus.Booked) return Results.Conflict(new { error = "This booking is not waiting for check-in." });
        // Only one open tab is allowed per room, so check-in waits until the current tab is paid
        // or moved.
        if (await db.BarTabs.AnyAsync(t => t.TableId == booking.TableId && t.Status == TabStatus.Open, ct))
            return Results.Conflict(new { error = $"{booking.Table?.Name} still has an open tab. Pay or move it first." });

        var now = DateTimeOffset.UtcNow;
        // RoomStartedAt is the moment of check-in, not the booked start. The name is cut to
        // BarTab.NameMaxLength so a long customer name still fits.
        var tab = new BarTab
        {
            Id = Guid.CreateVersion7(),
            TableId = booking.TableId,
            Name = booking.CustomerName.Length > BarTab.NameMaxLength ? booking.CustomerName[..BarTab.NameMaxLength] : booking.CustomerName,
            Note = $"Booking {booking.Number}",
            ShopId = shopId,
            OpenedByUserId = CurrentUser.Id(http),
            OpenedAt = now,
            RoomStartedAt = now,
            BookingId = booking.Id,
        };
        db.BarTabs.Add(tab);
        booking.Status = BookingStatus.CheckedIn;
        booking.TabId = tab.Id;
        // The new tab and the booking's status change are saved in one SaveChangesAsync call, so
        // either both are stored or neither is.
        await db.SaveChangesAsync(ct);
        return Results.Ok(ToResponse(booking, new Dictionary<Guid, string>()));
    }

    private static async Task<IResult> CancelBookingAsync(Guid id, CancelBookingRequest request, HttpContext http,
        DaltanoDbContext db, CancellationToken ct)
    {
        var booking = await db.BarRoomBookings.Include(b => b.Table).FirstOrDefaultAsync(b => b.Id == id, ct);
        if (booking is null) return Results.NotFound(new { error = "Booking not found." });
        if (booking.Status != BookingStatus.Booked) return Results.Conflict(new { error = "Only bookings not yet checked in can be cancelled." });

        var reason = Clean(request.Reason);
        // An over-long reason is shortened, not rejected.
        if (reason is { Length: > BarRoomBooking.CancelReasonMaxLength }) reason = reason[..BarRoomBooking.CancelReasonMaxLength];
        // The status is set before the sale note is built below, so the note records NoShow or
        // Cancelled.
        booking.Status = request.NoShow == true ? BookingStatus.NoShow : BookingStatus.Cancelled;
        booking.CancelReason = reason;

        // A kept deposit becomes a sale of its own.
        if (request.KeepDeposit == true && booking.DepositOpen)
        {
            // Only keeping a deposit needs a shop. If access is refused here, the handler returns
            // before saving, so the cancellation is not stored either.
            var (shopId, denied) = await ShopContext.ForWriteAsync(http, db, ct);
            if (denied is not null) return denied;

            // The room's product, for the line.
            var room = await db.BarRooms.AsNoTracking().FirstAsync(r => r.TableId == booking.TableId, ct);
            var product = await db.Products.AsNoTracking().FirstAsync(p => p.Id == room.ProductId, ct);

            var now = DateTimeOffset.UtcNow;
            var userId = CurrentUser.Id(http);
            // The kept deposit becomes a sale with a single service line for the room's product at
            // quantity 1. Subtotal and total both equal the deposit.
            var sale = new Sale
            {
                Id = Guid.CreateVersion7(), ShopId = shopId, UserId = userId, CreatedAt = now, RecordedAt = now,
                Note = $"Deposit kept: booking {booking.Number}, {booking.CustomerName} ({booking.Status})",
                Subtotal = booking.Deposit, Total = booking.Deposit,
            };
            sale.Lines.Add(new SaleLine
            {
                Id = Guid.CreateVersion7(), SaleId = sale.Id, ProductId = product.Id, Sku = product.Sku, ProductName = product.Name,
                IsService = true, Quantity = 1m, UnitPrice = booking.Deposit, LineTotal = booking.Deposit,
            });
            // The payment keeps the original receiver and time when they were recorded. Otherwise
            // it falls back to the cancelling user and the current time.
            sale.Payments.Add(new SalePayment
            {
                Id = Guid.CreateVersion7(), SaleId = sale.Id, ShopId = shopId,
                UserId = booking.DepositReceivedByUserId ?? userId,
                Method = booking.DepositMethod.GetValueOrDefault(), Amount = booking.Deposit, Reference = booking.DepositReference,
                ReceivedAt = booking.DepositReceivedAt ?? now,
            });
            db.Sales.Add(sale);
            // Linking the sale stops later edits from changing the deposit, and it makes the
            // response report the deposit as counted.
            booking.DepositSaleId = sale.Id;
        }

        await db.SaveChangesAsync(ct);
        return Results.Ok(ToResponse(booking, new Dictionary<Guid, string>()));
    }

    /// <summary>
    /// Shared by every booking response. The creator name is filled only when `names` holds that
    /// user, and the handlers that write bookings pass an empty dictionary.
    /// </summary>
    private static BookingResponse ToResponse(BarRoomBooking b, Dictionary<Guid, string> names)
        => new(b.Id, b.Number, b.TableId, b.Table?.Name ?? "", b.CustomerName, b.Phone, b.Guests, b.Note, b.StartsAt, b.EndsAt,
            b.Status.ToString(), b.Deposit, b.DepositMethod?.ToString(), b.DepositReference, b.DepositReceivedAt,
            b.DepositSaleId is not null, b.TabId, b.CancelReason,
            b.CreatedByUserId is { } by ? names.GetValueOrDefault(by) : null);

    // ---- The live bill ----------------------------------------------------------------------

    /// <summary>The room fee right now, with the elapsed time and what it is made of.</summary>
    private static async Task<IResult> GetRoomChargeAsync(Guid id, DaltanoDbContext db, CancellationToken ct)
    {
        // The table and tab lines are loaded with AsSplitQuery, which runs separate queries
        // instead of one wide join.
        var tab = await db.BarTabs.AsNoTracking().Include(t => t.Table).Include(t => t.Lines).AsSplitQuery()
            .FirstOrDefaultAsync(t => t.Id == id, ct);
        if (tab is null) return Results.NotFound(new { error = "Tab not found." });

        // The fee is worked out by RoomPricing for the current moment, so asking again later can
        // give a higher amount.
        var charge = await RoomPricing.ForTabAsync(db, tab, DateTimeOffset.UtcNow, ct);
        // The deposit that came through the booking is knocked off the bill, not double-charged.
        var booking = tab.BookingId is { } bookingId
            ? await db.BarRoomBookings.AsNoTracking().FirstOrDefaultAsync(b => b.Id == bookingId, ct)
            : null;
        // A tab with no booking, or whose deposit is no longer open, shows a deposit of 0.
        return Results.Ok(booking is { DepositOpen: true }
            ? new RoomChargeResult(charge, booking.Deposit, booking.DepositMethod?.ToString(), booking.DepositReference)
            : new RoomChargeResult(charge, 0, null, null));
    }

    /// <summary>
    /// Splits only on the space character, so tabs and line breaks inside the text stay. For
    /// example, "  Ann   Lee " becomes "Ann Lee".
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : string.Join(' ', value.Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
