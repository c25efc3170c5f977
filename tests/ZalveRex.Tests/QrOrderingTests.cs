/*
 * Drives QR ordering end to end: a guest's order is posted to the hub's test endpoint, then staff
 * act on it through the bar API client. Some results are also read straight from the hub's
 * in-memory state or the database. Every test starts from OpenForOrdersAsync, which switches
 * ordering on and returns a table with a QR place and a product priced 25. The tests share one
 * BarService through the "Bar" collection. Each test that places orders uses its own phone
 * strings, so its orders and tabs stay apart from the other tests'.
 */
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZalveRex.Services;
using ZalveRex.Stubs.Hub;

namespace ZalveRex.Tests;

/// <summary>QR ordering through the hub stand-in, and the DJ booth.</summary>
[Collection("Bar")]
public class QrOrderingTests(BarService service)
{
    private BarApiClient Bar => service.Bar;

    /// <summary>A guest's phone orders at a place, through the hub.</summary>
    private async Task<GuestOrderAnswer> GuestOrdersAsync(Guid table, string phone, params GuestLine[] lines) =>
        await GuestOrdersAsync(new GuestOrder(null, table, lines, "Guest", phone));

    /// <summary>
    /// Posts the order to the hub over a fresh HttpClient. On a non-success status the assertion
    /// fails with the response body as its message, so the hub's refusal text shows in the test
    /// output.
    /// </summary>
    private async Task<GuestOrderAnswer> GuestOrdersAsync(GuestOrder guest)
    {
        using var hub = new HttpClient { BaseAddress = new Uri(service.HubUrl) };
        using var response = await hub.PostAsJsonAsync("test/qr/orders", guest);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<GuestOrderAnswer>())!;
    }

    /// <summary>
    /// Sets up what every test needs: the "Patio" table, a product priced 25 and QR ordering
    /// switched on. The last assertion checks that switching ordering on gave that table a QR place
    /// with a non-empty token.
    /// </summary>
    private async Task<(BarTableDto Table, Guid Beer)> OpenForOrdersAsync()
    {
        var table = await service.TableAsync("Patio");
        var (beer, _) = await service.ProductAsync(25m);
        Assert.True((await Bar.SaveQrSettingsAsync(new QrSettingsDto(OrderingOpen: true))).OrderingOpen);
        Assert.Contains((await Bar.GetQrAsync()).Places, p => p.PosTableId == table.Id && p.Token.Length > 0);
        return (table, beer);
    }

    [Fact]
    public async Task The_menu_places_and_promos_are_published_and_a_place_gets_a_new_link()
    {
        var (table, beer) = await OpenForOrdersAsync();
        Assert.Contains((await Bar.GetQrMenuAsync()).Categories.SelectMany(c => c.Items), i => i.Id == beer && i.Price == 25m);

        // Asking for a new link must give the place a token different from the one it had before.
        var token = (await Bar.GetQrAsync()).Places.Single(p => p.PosTableId == table.Id).Token;
        var renewed = await Bar.NewQrLinkAsync(table.Id);
        Assert.NotEqual(token, renewed.Places.Single(p => p.PosTableId == table.Id).Token);

        // Each promo call returns the current list, so the removal is checked on the list that the
        // remove call returns.
        var promos = await Bar.AddQrPromoAsync("Ladies night", "Half price", null, DateTimeOffset.UtcNow.AddDays(1));
        var promo = Assert.Single(promos, p => p.Title == "Ladies night");
        Assert.Contains(await Bar.GetQrPromosAsync(), p => p.Id == promo.Id);
        Assert.DoesNotContain(await Bar.RemoveQrPromoAsync(promo.Id), p => p.Id == promo.Id);

        // The banner is kept here and pushed to the hub, where the guests' page shows it.
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3];
        await Bar.SaveQrBannerAsync(jpeg);
        Assert.Equal(jpeg, await Bar.GetQrBannerAsync());
        // The hub receives the banner asynchronously, so this polls its state every 100 ms for up
        // to 50 tries, about 5 seconds, before asserting.
        var hub = service.Hub.Services.GetRequiredService<HubState>();
        for (var i = 0; i < 50 && Banner() is null; i++)
            await Task.Delay(100);
        Assert.Equal(jpeg, Banner());
        await Bar.RemoveQrBannerAsync();
        Assert.Null(await Bar.GetQrBannerAsync());
        // Reads the hub's installations under its Gate lock and returns the first "banner" image
        // data that is not null, or null while no installation has one.
        byte[]? Banner()
        {
            lock (hub.Gate)
                return hub.Installations.Values.Select(x => x.Images.GetValueOrDefault("banner").Data).FirstOrDefault(d => d != null);
        }
    }

    [Fact]
    public async Task A_guest_order_is_accepted_onto_a_tab_moved_and_served()
    {
        var (table, beer) = await OpenForOrdersAsync();
        // Two beers at 25 give a pending order whose single line carries quantity 2 and unit price
        // 25.
        var order = (await GuestOrdersAsync(table.Id, "phone-a", new GuestLine(beer, 2))).Order!;
        var pending = Assert.Single((await Bar.GetQrOrdersAsync()).Orders, o => o.Id == order.Id && o.Status == "Pending");
        Assert.Equal((beer, 2m, 25m), (pending.Lines.Single().ProductId, pending.Lines[0].Quantity, pending.Lines[0].UnitPrice));

        // Accepting puts the order on a tab for the order's table, and the tab total 50 is 2 × 25.
        var accepted = await Bar.AcceptQrOrderAsync(order.Id);
        Assert.Equal(("Accepted", accepted.Round.Tab.Number), (accepted.Order.Status, accepted.Order.TabNumber));
        Assert.Equal((table.Id, 50m), (accepted.Round.Tab.TableId, accepted.Round.Tab.Total));

        // The same phone's next order joins its tab as a new round.
        var next = (await GuestOrdersAsync(table.Id, "phone-a", new GuestLine(beer, 1))).Order!;
        // The tab is the same one, now on round 2, with a total of 75 = 50 + 1 × 25.
        var joined = await Bar.AcceptQrOrderAsync(next.Id);
        Assert.Equal((accepted.Round.Tab.Id, 2, 75m), (joined.Round.Tab.Id, joined.Round.Round, joined.Round.Tab.Total));

        // The third argument is the status the caller expects the order to be in. After the first
        // move the order is OnTheWay, so a move that still expects Accepted is refused, and the
        // same move expecting OnTheWay succeeds.
        Assert.Equal("OnTheWay", (await Bar.MoveQrOrderAsync(order.Id, "OnTheWay", "Accepted")).Status);
        await Assert.ThrowsAsync<ApiRequestException>(() => Bar.MoveQrOrderAsync(order.Id, "Served", "Accepted"));
        Assert.Equal("Served", (await Bar.MoveQrOrderAsync(order.Id, "Served", "OnTheWay")).Status);
        // The floor's hand-to answer for the tab names the signed-in user, who accepted both
        // orders.
        var handTo = await ApiJson.GetAsync<System.Text.Json.JsonElement>(service.Admin, $"bar/floor/hand-to?tabId={joined.Round.Tab.Id}");
        Assert.Equal(service.Login.User.Id, handTo.GetProperty("userId").GetGuid());
    }

    [Fact]
    public async Task A_bartender_without_the_floor_view_keeps_the_orders_she_accepted_on_her_board()
    {
        var (table, beer) = await OpenForOrdersAsync();
        // The bartender holds only the "Sell" permission. The owner accepts the second order, so
        // that order must stay off her board, while the order she accepted stays on it and she can
        // still move it.
        var (_, staff) = await StaffTests.AddStaffAsync(service, "qrbar", "Sell");
        var bartender = new BarApiClient(staff);
        var hers = (await GuestOrdersAsync(table.Id, "phone-e", new GuestLine(beer, 1))).Order!;
        await bartender.AcceptQrOrderAsync(hers.Id);
        var others = (await GuestOrdersAsync(table.Id, "phone-f", new GuestLine(beer, 1))).Order!;
        await Bar.AcceptQrOrderAsync(others.Id);

        var board = (await bartender.GetQrOrdersAsync()).Orders;
        Assert.Contains(board, o => o.Id == hers.Id);
        Assert.DoesNotContain(board, o => o.Id == others.Id);
        Assert.Equal("OnTheWay", (await bartender.MoveQrOrderAsync(hers.Id, "OnTheWay", "Accepted")).Status);
    }

    [Fact]
    public async Task A_guest_order_is_declined_only_from_the_status_it_was_seen_in()
    {
        var (table, beer) = await OpenForOrdersAsync();
        var order = (await GuestOrdersAsync(table.Id, "phone-b", new GuestLine(beer, 1))).Order!;
        // A pending order is declined, and the given reason is kept on it.
        var declined = await Bar.DeclineQrOrderAsync(order.Id, "Out of stock");
        Assert.Equal(("Declined", "Out of stock"), (declined.Status, declined.DeclineReason));

        // An order already taken at another till is not declined over it.
        var taken = (await GuestOrdersAsync(table.Id, "phone-c", new GuestLine(beer, 1))).Order!;
        await Bar.AcceptQrOrderAsync(taken.Id);
        await Assert.ThrowsAsync<ApiRequestException>(() => Bar.DeclineQrOrderAsync(taken.Id, "Too late"));
    }

    [Fact]
    public async Task A_guest_food_order_goes_to_the_kitchen_and_its_food_move_follows_it()
    {
        var (table, _) = await OpenForOrdersAsync();
        // A second product priced 45. The second value returned with it is given the "Kitchen"
        // station, which the assertions below rely on to send this item to the kitchen.
        var (stew, kitchen) = await service.ProductAsync(45m);
        await Bar.SaveStationAsync(kitchen, "Kitchen");
        await Bar.GetQrAsync();
        var order = (await GuestOrdersAsync(table.Id, "phone-d", new GuestLine(stew, 1))).Order!;

        // Accepting an order with food starts the food as Cooking and gives the order a kitchen
        // number.
        var accepted = await Bar.AcceptQrOrderAsync(order.Id);
        Assert.Equal((true, "Cooking"), (accepted.Order.HasFood, accepted.Order.FoodStatus));
        Assert.NotNull(accepted.Order.KitchenNumber);

        // Moving the food to Ready changes only the food status: the order stays Accepted, and the
        // kitchen order with the same number reads Ready too.
        var ready = await Bar.MoveQrFoodAsync(order.Id, "Ready");
        Assert.Equal(("Ready", "Accepted"), (ready.FoodStatus, ready.Status));
        Assert.Equal("Ready", (await Bar.GetKitchenOrdersAsync()).Single(k => k.Number == accepted.Order.KitchenNumber).Status);
    }

    [Fact]
    public async Task The_dj_booth_takes_requests_and_tips_that_are_collected_received_or_not()
    {
        var (table, beer) = await OpenForOrdersAsync();
        var me = service.Login.User.Id;
        // Turns the DJ booth on and lets the signed-in user take tips under the name "Owner".
        Assert.True((await Bar.SetQrDjAsync(true, "DJ Max")).On);
        Assert.True((await Bar.SetPerformerTipsAsync(me, "Owner", true)).AcceptsTips);
        Assert.Contains(await Bar.GetQrPerformersAsync(), p => p.UserId == me && p.Name == "Owner");

        // One order carries three DJ requests: a paid song of 20 put on the bill, a tip of 15 paid
        // directly, both aimed at the signed-in user, and a free song with no performer. The
        // answer lists the request ids in the order they were sent.
        var sent = await GuestOrdersAsync(new GuestOrder(null, table.Id, [new GuestLine(beer, 1)], "Guest", "phone-dj", Dj:
        [
            new GuestDjRequest("Song", "Nalandila", "Macky 2", null, 20m, "Bill", me),
            new GuestDjRequest("Tip", null, null, null, 15m, "Direct", me),
            new GuestDjRequest("Song", "Free one", null, null, 0m),
        ]));
        var (bill, direct, free) = (sent.Dj[0].Id, sent.Dj[1].Id, sent.Dj[2].Id);
        // The requests are found by the guest's phone string, which is stored as the customer.
        Assert.Equal(3, (await Bar.GetQrDjAsync()).Requests.Count(r => r.Customer == "phone-dj"));
        Assert.Equal("Played", (await Bar.SetQrDjStatusAsync(free, "Played")).Status);

        // The bill-paid tip is owed on the guest's tab until staff collect it.
        var tab = (await Bar.AcceptQrOrderAsync(sent.Order!.Id)).Round.Tab;
        // Only the bill-paid request is owed on the tab. Collecting it empties that list, and a
        // second collection of the same request is refused.
        Assert.Equal([bill], (await Bar.GetTabDjAsync(tab.Id)).Select(r => r.Id));
        Assert.True((await Bar.CollectQrDjAsync(bill, "Cash")).Collected);
        Assert.Empty(await Bar.GetTabDjAsync(tab.Id));
        await Assert.ThrowsAsync<ApiRequestException>(() => Bar.CollectQrDjAsync(bill, "Cash"));

        // The direct tip is confirmed by the one it went to, or reported as never arrived.
        await Assert.ThrowsAsync<ApiRequestException>(() => Bar.CollectQrDjAsync(direct, "Cash"));
        // The direct tip was refused as cash above, so it is marked collected through the received
        // endpoint instead. The not-received endpoint, used here on the free song, sets its status
        // to NotReceived.
        Assert.True((await ApiJson.PostAsync<QrDjRequestDto>(service.Admin, $"bar/qr/dj/{direct}/received", new { })).Collected);
        Assert.Equal("NotReceived", (await ApiJson.PostAsync<QrDjRequestDto>(service.Admin, $"bar/qr/dj/{free}/not-received", new { })).Status);
        // Both the collected bill tip and the received direct tip become tip records for the user,
        // read largest first: 20, then 15.
        Assert.Equal([20m, 15m], await TipsAsync(me));
        // The performer view lists the two requests aimed at the signed-in user.
        var mine = await ApiJson.GetAsync<System.Text.Json.JsonElement>(service.Admin, "bar/qr/performer");
        Assert.Equal(2, mine.GetProperty("requests").GetArrayLength());
    }

    /// <summary>
    /// Reads the user's tip amounts straight from the database, largest first. The list is filled
    /// inside the callback that DbAsync runs, then returned.
    /// </summary>
    private async Task<List<decimal>> TipsAsync(Guid userId)
    {
        var amounts = new List<decimal>();
        await service.DbAsync(async db => amounts.AddRange(await db.Tips.Where(t => t.UserId == userId).OrderByDescending(t => t.Amount).Select(t => t.Amount).ToListAsync()));
        return amounts;
    }
}
