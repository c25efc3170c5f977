/*
 * Drives a BarRestaurant business through its API clients and, where a test must set up or check
 * state the API does not expose, through the database directly. BarService is the shared fixture:
 * the "Bar" collection hands the same instance to BarTests, so all its tests share one database.
 * Each test therefore creates its own products, categories and tables under random tags rather
 * than relying on fixed names. NotABarTests uses a plain ServiceFixture without the override and
 * checks that bar routes are refused there.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZalveRex.Api.Business;
using ZalveRex.Api.Data;
using ZalveRex.Services;

namespace ZalveRex.Tests;

/// <summary>A BarRestaurant business, shared by the bar, rooms and QR ordering tests.</summary>
public class BarService : ServiceFixture
{
    /// <summary>
    /// Replaces the base fixture's business type so this database is a bar; NotABarTests shows what
    /// the bar routes do without it.
    /// </summary>
    protected override string BusinessType => "BarRestaurant";

    /// <summary>
    /// A new client wrapping the Admin connection is built on every access.
    /// </summary>
    public BarApiClient Bar => new(Admin);

    /// <summary>A new active product in a new category, at the given price.</summary>
    public async Task<(Guid Product, Guid Category)> ProductAsync(decimal price, bool service = true)
    {
        // Eight hex characters of a fresh Guid make the SKU, name and category unique across tests
        // sharing the database.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var category = await new CategoriesApiClient(Admin).CreateCategoryAsync("Cat " + tag);
        // The service argument is passed straight through; the stock-link test creates both
        // products with service: false and then finds a stock movement for the bottle.
        var product = await new ProductsApiClient(Admin).CreateProductAsync(new CreateProductDto(
            "SKU-" + tag, "Drink " + tag, null!, price, null, null, service, category.Id, null, null!));
        return (product.Id, category.Id);
    }

    /// <summary>
    /// Six hex characters keep table names unique; the area is optional and the remaining arguments
    /// are fixed.
    /// </summary>
    public async Task<BarTableDto> TableAsync(string? area = null) =>
        await Bar.CreateTableAsync(new SaveBarTableDto("T " + Guid.NewGuid().ToString("N")[..6], area, 1, true));

    public async Task DbAsync(Func<DaltanoDbContext, Task> work)
    {
        // A new scope per call gives a fresh DbContext that is disposed after the work, so it does
        // not hold entities cached from an earlier call and sees what the API has saved.
        using var scope = Factory.Services.CreateScope();
        await work(scope.ServiceProvider.GetRequiredService<DaltanoDbContext>());
    }
}

/// <summary>One BarRestaurant database for the bar, rooms and QR ordering tests.</summary>
[CollectionDefinition("Bar")]
public class BarCollection : ICollectionFixture<BarService>;

/// <summary>Tables, tabs and rounds; happy hours, stations, stock links; kitchen, choices, floor, regulars.</summary>
[Collection("Bar")]
public class BarTests(BarService service)
{
    private BarApiClient Bar => service.Bar;

    [Fact]
    public async Task A_tab_takes_rounds_splits_voids_moves_and_closes_into_a_sale()
    {
        var table = await service.TableAsync("Garden");
        Assert.Contains(await Bar.GetTablesAsync(), t => t.Id == table.Id && t.Area == "Garden");
        // At 25 per beer, three beers make the 75 total asserted below.
        var (beer, _) = await service.ProductAsync(25m);

        var tab = await Bar.OpenTabAsync(new OpenTabDto(table.Id, "Ann", null));
        Assert.Equal("Open", tab.Status);
        var round = await Bar.AddRoundAsync(tab.Id, [new RoundLineDto(beer, 3, null, null)]);
        Assert.Equal(1, round.Round);
        Assert.Equal(75m, round.Tab.Total);

        // Splitting one unit off the three-beer line leaves two lines with quantities 1 and 2.
        var split = await Bar.SplitLineAsync(tab.Id, round.Lines[0].Id, 1);
        Assert.Equal([1m, 2m], split.Lines.Select(l => l.Quantity).Order());
        // Voiding the one-unit line takes 25 off: 75 − 25 = 50.
        var voided = await Bar.VoidLineAsync(tab.Id, split.Lines.Single(l => l.Quantity == 1).Id, "Spilled");
        Assert.Equal(50m, voided.Total);
        Assert.Contains(voided.Lines, l => l.Status == "Void" && l.VoidReason == "Spilled");

        var me = service.Login.User.Id;
        // The waiter route is posted with the logged-in user's id, and OpenedBy comes back as
        // "Owner".
        Assert.Equal("Owner", (await PostAsync<TabDto>($"bar/tabs/{tab.Id}/waiter", new { userId = me })).OpenedBy);
        Assert.Contains(await Bar.GetOpenTabsAsync(), t => t.Id == tab.Id && t.Total == 50m);

        // Closing is refused while something is unpaid; the sale that pays the last open line closes it.
        await Assert.ThrowsAsync<ApiRequestException>(() => Bar.CloseTabAsync(tab.Id));
        // After the void, the two-beer line is the only one still open; the sale references it by
        // id and the tab at the end of CreateSaleDto, paying 2 × 25 = 50 in cash.
        var open = voided.Lines.Single(l => l.IsOpen);
        var sale = await new SalesApiClient(service.Admin).CreateSaleAsync(new CreateSaleDto(null, null,
            [new SaleLineDto(beer, open.Quantity, 0, open.Id)], [new PaymentDto("Cash", 50m, null)], null, tab.Id));
        Assert.Equal(50m, sale.Total);
        // The tab was never closed by hand; paying its last open line is what closes it.
        var closed = await Bar.GetTabAsync(tab.Id);
        Assert.Equal("Closed", closed.Status);
        Assert.Equal(50m, closed.PaidTotal);
        Assert.Equal(sale.Id, closed.Lines.Single(l => l.Status == "Paid").SaleId);
        Assert.Contains(await Bar.GetClosedTabsAsync(), t => t.Id == tab.Id);
    }

    [Fact]
    public async Task A_tab_left_unpaid_is_reopened_within_its_window_only()
    {
        var (beer, _) = await service.ProductAsync(20m);
        var tab = await Bar.OpenTabAsync(new OpenTabDto(null, "Walker", null));
        await Bar.AddRoundAsync(tab.Id, [new RoundLineDto(beer, 2, null, null)]);

        // Leaving unpaid closes the tab and marks every line LeftUnpaid; reopening brings back the
        // full 2 × 20 = 40.
        var left = await Bar.LeftUnpaidAsync(tab.Id, "Left at 22:30");
        Assert.Equal("Closed", left.Status);
        Assert.All(left.Lines, l => Assert.Equal("LeftUnpaid", l.Status));

        var reopened = await Bar.ReopenTabAsync(tab.Id);
        Assert.Equal("Open", reopened.Status);
        Assert.Equal(40m, reopened.Total);

        // An empty tab closes by hand; 13 hours after closing it can no longer be reopened.
        var empty = await Bar.OpenTabAsync(new OpenTabDto(null, "Nobody", null));
        Assert.Equal("Closed", (await Bar.CloseTabAsync(empty.Id)).Status);
        // ClosedAt is pushed 13 hours back straight in the database, bypassing the API, so the
        // 12-hour reopen window has passed without waiting.
        await service.DbAsync(db => db.BarTabs.Where(t => t.Id == empty.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.ClosedAt, DateTimeOffset.UtcNow.AddHours(-13))));
        var late = await Assert.ThrowsAsync<ApiRequestException>(() => Bar.ReopenTabAsync(empty.Id));
        Assert.Contains("within 12 hours", late.Message);
    }

    [Fact]
    public async Task A_happy_hour_prices_a_round_only_inside_its_hours()
    {
        var (inside, insideCategory) = await service.ProductAsync(10m);
        var (outside, outsideCategory) = await service.ProductAsync(10m);
        // At(n) gives the Lusaka clock time n hours from now, so "Now" spans the current local
        // hour on both sides and "Later" starts two hours ahead; near midnight the "Now" window
        // wraps past 00:00.
        var local = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Africa/Lusaka"));
        string At(int hours) => local.AddHours(hours).ToString("HH:mm");

        // 127 is passed as given. The 20 makes a 10 price read 8 in the round: 10 × (1 − 0.20) =
        // 8.
        var now = await Bar.SaveHappyHourAsync(null, new SaveHappyHourDto("Now", 127, At(-1), At(1), 20m, [insideCategory], true));
        await Bar.SaveHappyHourAsync(null, new SaveHappyHourDto("Later", 127, At(2), At(3), 50m, [outsideCategory], true));
        Assert.Equal(2, (await Bar.GetHappyHoursAsync()).Count(h => h.Name is "Now" or "Later"));
        // Only the window containing the present is listed as active.
        Assert.Equal([now.Id], (await Bar.GetActiveHappyHoursAsync()).Select(h => h.Id));

        var tab = await Bar.OpenTabAsync(new OpenTabDto(null, "Happy", null));
        var round = await Bar.AddRoundAsync(tab.Id,
            [new RoundLineDto(inside, 1, null, null), new RoundLineDto(outside, 1, null, null), new RoundLineDto(inside, 1, null, false)]);
        Assert.Equal([(8m, true), (10m, false), (10m, false)], round.Lines.Select(l => (l.UnitPrice, l.IsHappyHour)));
    }

    [Fact]
    public async Task A_category_prints_to_its_station_and_a_tot_takes_stock_from_its_bottle()
    {
        var (bottle, _) = await service.ProductAsync(300m, service: false);
        var (tot, totCategory) = await service.ProductAsync(15m, service: false);

        // The tot's category is routed to the Kitchen station, which its round line then reports.
        await Bar.SaveStationAsync(totCategory, "Kitchen");
        Assert.Contains(await Bar.GetStationsAsync(), s => s.CategoryId == totCategory && s.Station == "Kitchen");
        // 25 tots per bottle: 5 tots take 5 / 25 = 0.2 of a bottle, and the single movement found
        // is against the bottle, not the tot.
        await Bar.SaveStockLinkAsync(tot, bottle, 25m);
        Assert.Contains(await Bar.GetStockLinksAsync(), l => l.ProductId == tot && l.SourceProductId == bottle && l.UnitsPerSource == 25m);

        var tab = await Bar.OpenTabAsync(new OpenTabDto(null, "Tots", null));
        var round = await Bar.AddRoundAsync(tab.Id, [new RoundLineDto(tot, 5, null, null)]);
        Assert.Equal("Kitchen", round.Lines.Single().Station);
        await service.DbAsync(async db =>
        {
            var moved = await db.StockMovements.Where(m => m.TabId == tab.Id).Select(m => new { m.ProductId, m.Quantity }).ToListAsync();
            Assert.Equal(bottle, Assert.Single(moved).ProductId);
            Assert.Equal(-0.2m, moved[0].Quantity);
        });

        await Bar.DeleteStockLinkAsync(tot);
        Assert.DoesNotContain(await Bar.GetStockLinksAsync(), l => l.ProductId == tot);
    }

    [Fact]
    public async Task Food_goes_to_the_kitchen_screen_in_the_order_it_was_rung_up_and_is_picked_up_once()
    {
        var food = new List<Guid>();
        // Six dishes, each in its own category routed to Kitchen.
        for (var i = 0; i < 6; i++)
        {
            var (dish, kitchen) = await service.ProductAsync(40m);
            await Bar.SaveStationAsync(kitchen, "Kitchen");
            food.Add(dish);
        }
        var (beer, _) = await service.ProductAsync(20m);
        var tab = await Bar.OpenTabAsync(new OpenTabDto(null, "Hungry", null));
        // The spread puts the first dish with its note first, the beer second, then the other five
        // dishes, so the order of the lines can be checked.
        var round = await Bar.AddRoundAsync(tab.Id, [new RoundLineDto(food[0], 2, "No salt", null), new RoundLineDto(beer, 1, null, null),
            .. food.Skip(1).Select(f => new RoundLineDto(f, 1, null, null))]);
        Assert.NotNull(round.KitchenOrderNumber);
        var lines = (await Bar.GetTabAsync(tab.Id)).Lines;
        Assert.Equal([food[0], beer, .. food.Skip(1)], lines.Select(l => l.ProductId));

        var order = Assert.Single(await Bar.GetKitchenOrdersAsync(), o => o.Number == round.KitchenOrderNumber);
        Assert.Equal(("Cooking", 2m, "No salt"), (order.Status, order.Lines[0].Quantity, order.Lines[0].Note));
        // The kitchen order holds only the food lines, in the order they were rung up; the beer,
        // whose category was given no station, is left out.
        Assert.Equal(lines.Where(l => l.ProductId != beer).Select(l => l.ProductName), order.Lines.Select(l => l.ProductName));
        Assert.Equal("Ready", (await Bar.SetKitchenStatusAsync(order.Id, "Ready")).Status);
        // Picking up a Ready order serves it under the caller's name; a second pickup of the same
        // order is refused.
        var taken = await PostAsync<KitchenOrderDto>($"bar/kitchen/{order.Id}/picked-up", new { });
        Assert.Equal(("Served", "Owner"), (taken.Status, taken.CollectedBy));
        await Assert.ThrowsAsync<ApiRequestException>(() => PostAsync<KitchenOrderDto>($"bar/kitchen/{order.Id}/picked-up", new { }));
    }

    [Fact]
    public async Task A_choice_on_a_product_adds_its_price_and_name_to_the_line()
    {
        var (chicken, _) = await service.ProductAsync(60m);
        // The flag and count arguments are passed as given; Nshima adds nothing and Chips adds 5,
        // and the group is attached to the chicken.
        var group = await Bar.SaveChoiceGroupAsync(null, new SaveChoiceGroupDto("Side", true, false, 1, true,
            [new SaveChoiceOptionDto(null, "Nshima", 0), new SaveChoiceOptionDto(null, "Chips", 5m)], [chicken]));
        Assert.Contains(await Bar.GetChoicesAsync(), g => g.Id == group.Id && g.ProductIds.Contains(chicken));

        var chips = group.Options.Single(o => o.Name == "Chips").Id;
        var tab = await Bar.OpenTabAsync(new OpenTabDto(null, "Chooser", null));
        var line = (await Bar.AddRoundAsync(tab.Id, [new RoundLineDto(chicken, 1, null, null, [chips])])).Lines.Single();
        // 60 + 5 for Chips gives 65, and the choice text carries the added price.
        Assert.Equal((65m, "Chips +K5"), (line.UnitPrice, line.Choices));
    }

    [Fact]
    public async Task Serving_points_the_waiter_limit_and_own_number_are_set_on_the_floor()
    {
        // Serving points have no typed client method, so the route is posted with a short random
        // suffix on the name.
        var point = await PostAsync<ServingPointDto>("bar/floor/points", new { name = "Main bar " + Guid.NewGuid().ToString("N")[..4], isActive = true, sortOrder = 1 });
        var floor = await Bar.SetMyPointAsync(point.Id);
        Assert.Equal(point.Id, floor.MyPointId);
        Assert.Contains(floor.Bartenders, b => b.Id == service.Login.User.Id && b.PointId == point.Id);

        floor = await ApiJson.PutAsync<FloorDto>(service.Admin, "bar/floor/settings", new { waiterOrderLimit = 5, handoverMinutes = 10 });
        Assert.Equal((5, 10), (floor.WaiterOrderLimit, floor.HandoverMinutes));
        // Read as a raw JsonElement because only the mayUseOwnNumber flag is checked.
        var own = await ApiJson.PutAsync<System.Text.Json.JsonElement>(service.Admin, "bar/floor/own-number", new { userId = service.Login.User.Id, allowed = true });
        Assert.True(own.GetProperty("mayUseOwnNumber").GetBoolean());
        // The chosen point is still the caller's after the settings and own-number changes.
        Assert.Equal(point.Id, (await Bar.GetFloorAsync()).MyPointId);
    }

    [Fact]
    public async Task A_regular_earns_a_reward_gets_it_free_and_the_hub_gets_the_progress()
    {
        var (beer, _) = await service.ProductAsync(30m);
        var reward = (await Bar.AddRewardAsync("Free beer", "Visits", 1, beer)).Single(r => r.Name == "Free beer");
        var code = (await Bar.NewBarCodeAsync()).Code;

        var first = await Bar.OpenTabAsync(new OpenTabDto(null, "Regular", null));
        await Bar.SetTabBarCodeAsync(first.Id, code);
        var line = (await Bar.AddRoundAsync(first.Id, [new RoundLineDto(beer, 1, null, null)])).Lines.Single();
        await new SalesApiClient(service.Admin).CreateSaleAsync(new CreateSaleDto(null, null,
            [new SaleLineDto(beer, 1, 0, line.Id)], [new PaymentDto("Cash", 30m, null)], null, first.Id));
        // The code is looked up in lower case; the test expects the same card. One paid visit of
        // 30 makes the one-visit reward ready.
        var regular = await Bar.GetRegularAsync(code.ToLowerInvariant());
        Assert.Equal((1, 30m, true), (regular.Visits, regular.Spent, regular.Rewards.Single(r => r.RewardId == reward.Id).Ready));

        var second = await Bar.OpenTabAsync(new OpenTabDto(null, "Regular again", null));
        await Bar.SetTabBarCodeAsync(second.Id, code);
        // Giving the reward puts the beer on the tab at 0, and the same reward cannot be given
        // twice.
        var given = await Bar.GiveRewardAsync(second.Id, reward.Id);
        Assert.Equal(1, given.RewardsGiven);
        Assert.Equal(0m, (await Bar.GetTabAsync(second.Id)).Lines.Single().UnitPrice);
        await Assert.ThrowsAsync<ApiRequestException>(() => Bar.GiveRewardAsync(second.Id, reward.Id));

        // RegularsPush sends the card's progress to the hub.
        var hub = service.Hub.Services.GetRequiredService<ZalveRex.Stubs.Hub.HubState>();
        // The push to the stub hub is not awaited here, so this polls up to 50 times at 100 ms,
        // about five seconds, until some installation has progress for the code.
        for (var i = 0; i < 50 && Progress() is null; i++)
            await Task.Delay(100);
        // After the reward is given, the progress toward it reads from zero again.
        Assert.Contains("0 of 1 visits to Free beer", Progress()!.Progress!);
        ZalveRex.Licensing.QrRegularProgress? Progress()
        {
            // Reads under hub.Gate, the lock HubState exposes for its collections.
            lock (hub.Gate)
                return hub.Installations.Values.Select(x => x.Regulars.GetValueOrDefault(code)).FirstOrDefault(p => p?.Progress?.Count > 0);
        }
    }

    [Fact]
    public async Task Common_categories_follow_the_bars_saved_focus()
    {
        // The focus is saved straight to the settings row; the finally block sets it back to
        // Drinks so later tests sharing the database are not affected.
        await SaveFocusAsync(BarFocus.Food);
        try
        {
            var categories = new CategoriesApiClient(service.Admin);
            await categories.AddCommonAsync();
            Assert.Contains(await categories.GetCategoriesAsync(), c => c.Name == "Breakfast");
        }
        finally
        {
            await SaveFocusAsync(BarFocus.Drinks);
        }

        // SingleAsync expects exactly one BusinessSettings row and throws otherwise.
        Task SaveFocusAsync(BarFocus focus) => service.DbAsync(async db =>
        {
            (await db.BusinessSettings.SingleAsync()).BarFocus = focus;
            await db.SaveChangesAsync();
        });
    }

    /// <summary>
    /// Used for routes that have no typed method on BarApiClient.
    /// </summary>
    private async Task<T> PostAsync<T>(string url, object body) => await ApiJson.PostAsync<T>(service.Admin, url, body);
}

/// <summary>The bar routes answer 409 in a business that is no bar.</summary>
public class NotABarTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    [Fact]
    public async Task A_bar_route_in_a_supermarket_answers_409()
    {
        // The raw GET shows the status code, while the typed client below surfaces the refusal as
        // an ApiRequestException carrying the message.
        using var response = await service.Admin.GetAsync("bar/tabs");
        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        var refused = await Assert.ThrowsAsync<ApiRequestException>(() => new BarApiClient(service.Admin).OpenTabAsync(new OpenTabDto(null, "Ann", null)));
        Assert.Contains("for bars and restaurants", refused.Message);
    }
}
