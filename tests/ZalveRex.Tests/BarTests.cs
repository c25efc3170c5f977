using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZalveRex.Api.Data;
using ZalveRex.Services;

namespace ZalveRex.Tests;

/// <summary>A BarRestaurant business, shared by the bar, rooms and QR ordering tests.</summary>
public class BarService : ServiceFixture
{
    protected override string BusinessType => "BarRestaurant";

    public BarApiClient Bar => new(Admin);

    /// <summary>A new active product in a new category, at the given price.</summary>
    public async Task<(Guid Product, Guid Category)> ProductAsync(decimal price, bool service = true)
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        var category = await new CategoriesApiClient(Admin).CreateCategoryAsync("Cat " + tag);
        var product = await new ProductsApiClient(Admin).CreateProductAsync(new CreateProductDto(
            "SKU-" + tag, "Drink " + tag, null!, price, null, null, service, category.Id, null, null!));
        return (product.Id, category.Id);
    }

    public async Task<BarTableDto> TableAsync(string? area = null) =>
        await Bar.CreateTableAsync(new SaveBarTableDto("T " + Guid.NewGuid().ToString("N")[..6], area, 1, true));

    public async Task DbAsync(Func<DaltanoDbContext, Task> work)
    {
        using var scope = Factory.Services.CreateScope();
        await work(scope.ServiceProvider.GetRequiredService<DaltanoDbContext>());
    }
}

/// <summary>Tables, tabs and rounds; happy hours, stations and stock links.</summary>
public class BarTests(BarService service) : IClassFixture<BarService>
{
    private BarApiClient Bar => service.Bar;

    [Fact]
    public async Task A_tab_takes_rounds_splits_voids_moves_and_closes_into_a_sale()
    {
        var table = await service.TableAsync("Garden");
        Assert.Contains(await Bar.GetTablesAsync(), t => t.Id == table.Id && t.Area == "Garden");
        var (beer, _) = await service.ProductAsync(25m);

        var tab = await Bar.OpenTabAsync(new OpenTabDto(table.Id, "Ann", null));
        Assert.Equal("Open", tab.Status);
        var round = await Bar.AddRoundAsync(tab.Id, [new RoundLineDto(beer, 3, null, null)]);
        Assert.Equal(1, round.Round);
        Assert.Equal(75m, round.Tab.Total);

        var split = await Bar.SplitLineAsync(tab.Id, round.Lines[0].Id, 1);
        Assert.Equal([1m, 2m], split.Lines.Select(l => l.Quantity).Order());
        var voided = await Bar.VoidLineAsync(tab.Id, split.Lines.Single(l => l.Quantity == 1).Id, "Spilled");
        Assert.Equal(50m, voided.Total);
        Assert.Contains(voided.Lines, l => l.Status == "Void" && l.VoidReason == "Spilled");

        var me = service.Login.User.Id;
        Assert.Equal("Owner", (await PostAsync<TabDto>($"bar/tabs/{tab.Id}/waiter", new { userId = me })).OpenedBy);
        Assert.Contains(await Bar.GetOpenTabsAsync(), t => t.Id == tab.Id && t.Total == 50m);

        // Closing is refused while something is unpaid; the sale that pays the last open line closes it.
        await Assert.ThrowsAsync<ApiRequestException>(() => Bar.CloseTabAsync(tab.Id));
        var open = voided.Lines.Single(l => l.IsOpen);
        var sale = await new SalesApiClient(service.Admin).CreateSaleAsync(new CreateSaleDto(null, null,
            [new SaleLineDto(beer, open.Quantity, 0, open.Id)], [new PaymentDto("Cash", 50m, null)], null, tab.Id));
        Assert.Equal(50m, sale.Total);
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

        var left = await Bar.LeftUnpaidAsync(tab.Id, "Left at 22:30");
        Assert.Equal("Closed", left.Status);
        Assert.All(left.Lines, l => Assert.Equal("LeftUnpaid", l.Status));

        var reopened = await Bar.ReopenTabAsync(tab.Id);
        Assert.Equal("Open", reopened.Status);
        Assert.Equal(40m, reopened.Total);

        // An empty tab closes by hand; 13 hours after closing it can no longer be reopened.
        var empty = await Bar.OpenTabAsync(new OpenTabDto(null, "Nobody", null));
        Assert.Equal("Closed", (await Bar.CloseTabAsync(empty.Id)).Status);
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
        var local = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Africa/Lusaka"));
        string At(int hours) => local.AddHours(hours).ToString("HH:mm");

        var now = await Bar.SaveHappyHourAsync(null, new SaveHappyHourDto("Now", 127, At(-1), At(1), 20m, [insideCategory], true));
        await Bar.SaveHappyHourAsync(null, new SaveHappyHourDto("Later", 127, At(2), At(3), 50m, [outsideCategory], true));
        Assert.Equal(2, (await Bar.GetHappyHoursAsync()).Count(h => h.Name is "Now" or "Later"));
        Assert.Equal([now.Id], (await Bar.GetActiveHappyHoursAsync()).Select(h => h.Id));

        var tab = await Bar.OpenTabAsync(new OpenTabDto(null, "Happy", null));
        var round = await Bar.AddRoundAsync(tab.Id,
            [new RoundLineDto(inside, 1, null, null), new RoundLineDto(outside, 1, null, null), new RoundLineDto(inside, 1, null, false)]);
        Assert.Equal([(8m, true), (10m, false), (10m, false)], round.Lines.Select(l => (l.UnitPrice, l.IsHappyHour)));
        await Bar.SaveHappyHourAsync(now.Id, new SaveHappyHourDto("Now", 127, At(-1), At(1), 20m, [insideCategory], false));
    }

    [Fact]
    public async Task A_category_prints_to_its_station_and_a_tot_takes_stock_from_its_bottle()
    {
        var (bottle, _) = await service.ProductAsync(300m, service: false);
        var (tot, totCategory) = await service.ProductAsync(15m, service: false);

        await Bar.SaveStationAsync(totCategory, "Kitchen");
        Assert.Contains(await Bar.GetStationsAsync(), s => s.CategoryId == totCategory && s.Station == "Kitchen");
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

    private async Task<T> PostAsync<T>(string url, object body) => await ApiJson.PostAsync<T>(service.Admin, url, body);
}
