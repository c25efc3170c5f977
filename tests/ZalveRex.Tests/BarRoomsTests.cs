/*
 * Integration tests for room hire that share the "Bar" collection fixture. A room is saved on the
 * "Upstairs" table at 200 per hour. Bookings are placed at minute offsets from one fixed start
 * time. A booking that is checked in gets a tab, and the hire on that tab is paid through an
 * ordinary sale.
 */
using ZalveRex.Services;

namespace ZalveRex.Tests;

/// <summary>Rooms for hire: rooms, bookings, check-in, cancel and the room charge on a tab.</summary>
[Collection("Bar")]
public class BarRoomsTests(BarService service)
{
    private BarApiClient Bar => service.Bar;

    private async Task<RoomDto> RoomAsync()
    {
        var table = await service.TableAsync("Upstairs");
        return await Bar.SaveRoomAsync(table.Id, new SaveRoomDto("PerHour", 200m, 0, 60, 0, "FullFee", "Karaoke"));
    }

    /// <summary>
    /// Set once for the class, so every booking in these tests is measured from the same moment.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// The times are offsets in minutes from Now. A payment method is sent only when a deposit is
    /// greater than zero.
    /// </summary>
    private static SaveBookingDto Booking(Guid room, string name, int fromMinutes, int toMinutes, decimal deposit = 0) =>
        new(room, name, "0977000111", 6, null, Now.AddMinutes(fromMinutes), Now.AddMinutes(toMinutes),
            deposit, deposit > 0 ? "Cash" : null, null);

    [Fact]
    public async Task A_booked_room_is_checked_in_and_its_hire_paid_with_the_deposit_counted()
    {
        var room = await RoomAsync();
        Assert.Contains(await Bar.GetRoomsAsync(), r => r.TableId == room.TableId && r.Notes == "Karaoke");

        var booking = await Bar.SaveBookingAsync(null, Booking(room.TableId, "Ann", 10, 130, deposit: 100m));
        Assert.Equal("Booked", booking.Status);
        // The booking starts 10 minutes from now, so a window from now to three hours ahead
        // contains it.
        Assert.Contains(await Bar.GetBookingsAsync(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddHours(3)), b => b.Id == booking.Id);

        var seated = await Bar.CheckInAsync(booking.Id);
        Assert.Equal("CheckedIn", seated.Status);
        var tabId = seated.TabId!.Value;
        var charge = await Bar.GetRoomChargeAsync(tabId);
        // The booking runs from minute 10 to minute 130, which is 120 minutes; at 200 per hour
        // that comes to 400. The 100 deposit is shown beside the charge.
        Assert.Equal((400m, 100m, "Cash"), (charge.Charge.Charge, charge.Deposit, charge.DepositMethod));

        // Paying the hire with the deposit counted closes the tab; the deposit is then used.
        var sale = await new SalesApiClient(service.Admin).CreateSaleAsync(new CreateSaleDto(null, null,
            [new SaleLineDto(room.ProductId, 1, 0, RoomCharge: true, RoomChargeAmount: 400m)],
            [new PaymentDto("Cash", 100m, null, BookingDeposit: true), new PaymentDto("Cash", 300m, null)], null, tabId));
        // The 100 deposit and 300 in cash together meet the 400 room charge.
        Assert.Equal(400m, sale.Total);
        Assert.Equal("Closed", (await Bar.GetTabAsync(tabId)).Status);
        Assert.True((await Bar.GetBookingsAsync(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddHours(3))).Single(b => b.Id == booking.Id).DepositUsed);
    }

    [Fact]
    public async Task A_booking_that_overlaps_another_is_refused_and_a_cancelled_one_frees_its_slot()
    {
        var room = await RoomAsync();
        var first = await Bar.SaveBookingAsync(null, Booking(room.TableId, "Ben", 600, 720, deposit: 50m));

        // Minutes 660 to 780 overlap Ben's booking from 600 to 720, so this booking is refused.
        var clash = await Assert.ThrowsAsync<ApiRequestException>(() => Bar.SaveBookingAsync(null, Booking(room.TableId, "Cal", 660, 780)));
        Assert.Contains("already booked by Ben", clash.Message);
        // Minutes 720 to 780 start exactly where Ben's booking ends and are accepted, so a
        // booking's end time doesn't block its slot.
        Assert.Equal("Booked", (await Bar.SaveBookingAsync(null, Booking(room.TableId, "Dee", 720, 780))).Status);

        var cancelled = await Bar.CancelBookingAsync(first.Id, "Changed plans", noShow: false, keepDeposit: true);
        // With keepDeposit set, the deposit of the cancelled booking is marked as used.
        Assert.Equal(("Cancelled", true), (cancelled.Status, cancelled.DepositUsed));
        // Minutes 600 to 700 now fit, because Ben's booking is cancelled and Dee's starts at 720.
        Assert.Equal("Booked", (await Bar.SaveBookingAsync(null, Booking(room.TableId, "Cal", 600, 700))).Status);
    }
}
