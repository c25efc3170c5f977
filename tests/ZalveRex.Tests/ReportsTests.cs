/*
 * Exercises the report endpoints against sales made through the API with backdated times.
 * SellAsync creates a product, receives 10 of it into stock and sells it at a chosen time. Day
 * gives UTC midnight a number of days ago, so each test sells on its own day (30, 60, 90, 120 or
 * 150 days back) and queries only that day. This keeps sales from the other tests in the shared
 * fixture out of its figures. ShopClient adds an X-Shop-Id header to a client signed in as the
 * same user, which is how sales and reports are aimed at another shop.
 */
using System.Net;
using System.Net.Http.Json;
using ZalveRex.Services;

namespace ZalveRex.Tests;

/// <summary>The sales summary, top products, balances and the tabular reports.</summary>
public class ReportsTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    private ReportsApiClient Reports => new(service.Admin);

    /// <summary>A product of this price with stock, sold on <paramref name="at"/> from <paramref name="http"/>'s shop.</summary>
    private static async Task<(ProductDto Product, SaleDto Sale)> SellAsync(HttpClient http, decimal price, DateTimeOffset at,
        decimal paid, Guid? customerId = null, decimal quantity = 1, Guid? categoryId = null)
    {
        // A random 8-character suffix keeps the SKU and the product name unique across calls.
        var sku = "R" + Guid.NewGuid().ToString("N")[..8];
        var product = await new ProductsApiClient(http).CreateProductAsync(new CreateProductDto(
            sku, "Report " + sku, "", price, null, null, false, categoryId, null, null!));
        await new InventoryApiClient(http).RecordMovementAsync(product.Id, "GoodsReceived", 10, null);
        // A payment is sent only when paid is above zero, so paid 0 makes a sale with no payment
        // at all.
        var sale = await new SalesApiClient(http).CreateSaleAsync(new CreateSaleDto(customerId, null,
            [new SaleLineDto(product.Id, quantity, 0)], paid > 0 ? [new PaymentDto(PaymentMethods.Cash, paid, null)] : [], at));
        return (product, sale);
    }

    private static DateTimeOffset Day(int daysAgo) => new DateTimeOffset(DateTime.UtcNow.Date, TimeSpan.Zero).AddDays(-daysAgo);

    private HttpClient ShopClient(Guid shopId)
    {
        var http = service.NewClient(service.Login.Token);
        http.DefaultRequestHeaders.Add("X-Shop-Id", shopId.ToString());
        return http;
    }

    [Fact]
    public async Task Sales_summary_top_products_and_customer_balances_cover_the_period()
    {
        var day = Day(30).AddHours(10);
        var customer = await new CustomersApiClient(service.Admin).CreateCustomerAsync(
            new SaveCustomerDto("Balance " + Guid.NewGuid().ToString("N")[..6], "0977000222", null, null, true));
        // The first sale is 2 × 50 = 100 paid in full, and the second is 80 with 30 paid on the
        // customer's account. That gives a total of 180, with 130 paid in cash and 50 still owed.
        var big = await SellAsync(service.Admin, 50m, day, 100m, quantity: 2);
        var owed = await SellAsync(service.Admin, 80m, day.AddHours(1), 30m, customer.Id);

        // The span from Day(30) to Day(29) is one UTC day, and it holds both sales, at 10:00 and
        // 11:00.
        var summary = await Reports.GetSalesSummaryAsync(Day(30), Day(29));
        Assert.Equal(2, summary!.SaleCount);
        Assert.Equal(180m, summary.Total);
        Assert.Equal(130m, summary.PaidAtSale);
        Assert.Equal(50m, summary.OutstandingFromTheseSales);
        Assert.Equal(130m, summary.PaymentsReceived.Single(p => p.Method == PaymentMethods.Cash).Amount);

        var top = await Reports.GetTopProductsAsync(Day(30), Day(29));
        // The product sold for 100 ranks above the one sold for 80.
        Assert.Equal([big.Product.Id, owed.Product.Id], top!.Select(t => t.ProductId));
        Assert.Equal((2m, 100m), (top[0].Quantity, top[0].Total));

        // The customer owes the 50 left from the second sale, and that sale's time is their oldest
        // unpaid sale.
        var balance = Assert.Single((await Reports.GetCustomerBalancesAsync())!, b => b.CustomerId == customer.Id);
        Assert.Equal(50m, balance.Balance);
        Assert.Equal(owed.Sale.CreatedAt, balance.OldestUnpaidSale);
    }

    [Fact]
    public async Task Every_report_in_the_catalogue_answers_for_a_period_a_shop_and_all_shops()
    {
        var shop = await new ShopsApiClient(service.Admin).CreateShopAsync(new SaveShopDto("C" + Guid.NewGuid().ToString("N")[..4], "Catalogue shop", "", "", true));
        var sold = await SellAsync(service.Admin, 25m, Day(60).AddHours(9), 25m);
        await SellAsync(ShopClient(shop.Id), 40m, Day(60).AddHours(11), 40m);

        var catalog = await Reports.GetCatalogAsync();
        // Each of the 18 reports is asked for with no shop, with "main" and with the new shop,
        // each ungrouped and grouped by shop, which makes 108 requests. Every row must have one
        // cell per column.
        Assert.Equal(18, catalog!.Count);
        Assert.Contains(catalog, r => r.Key == "sales-by-product" && r.HasCategoryFilter && r.UsesPeriod);
        foreach (var info in catalog)
            foreach (var shopValue in new[] { null, "main", shop.Id.ToString() })
                foreach (var grouped in new[] { false, true })
                {
                    var table = await Reports.GetTableAsync(info.Key, Day(60), Day(59), shop: shopValue, groupByShop: grouped);
                    Assert.Equal(info.Key, table!.Key);
                    Assert.NotEmpty(table.Columns);
                    Assert.All(table.Rows, r => Assert.Equal(table.Columns.Count, r.Cells.Count));
                }

        // What was sold reaches the reports that list it.
        foreach (var key in new[] { "sales-by-product", "stock-movement", "inventory-movement", "product-list" })
            Assert.Contains((await Reports.GetTableAsync(key, Day(60), Day(59)))!.Rows, r => r.Cells.Contains(sold.Product.Name));
        // With no shop given, cash flow totals both shops' sales on that day: 25 + 40 = 65.
        Assert.Contains((await Reports.GetTableAsync("cash-flow", Day(60), Day(59)))!.Rows, r => r.Style == "total" && r.Cells[4] == "K 65.00");

        // Unknown keys and shops, and a dated report without its dates, are refused.
        Assert.Equal(HttpStatusCode.NotFound, (await service.Admin.GetAsync("reports/table/no-such-report")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await service.Admin.GetAsync($"reports/table/payments?from=2025-01-01&to=2025-02-01&shop={Guid.NewGuid()}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await service.Admin.GetAsync("reports/table/payments")).StatusCode);
        // A period whose end comes before its start is refused as well.
        Assert.Equal(HttpStatusCode.BadRequest, (await service.Admin.GetAsync("reports/sales-summary?from=2025-02-01T00:00:00Z&to=2025-01-01T00:00:00Z")).StatusCode);
    }

    [Fact]
    public async Task Sales_by_product_keeps_the_chosen_category_and_inventory_movement_the_chosen_product()
    {
        var dairy = await new CategoriesApiClient(service.Admin).CreateCategoryAsync("Dairy " + Guid.NewGuid().ToString("N")[..6]);
        var milk = await SellAsync(service.Admin, 12m, Day(150).AddHours(9), 12m, categoryId: dairy.Id);
        var sugar = await SellAsync(service.Admin, 20m, Day(150).AddHours(10), 20m);

        // Filtering by the dairy category leaves only the milk row among the normal rows, and the
        // total row's sixth cell sums just its 12.
        var byProduct = (await Reports.GetTableAsync("sales-by-product", Day(150), Day(149), categoryId: dairy.Id))!;
        Assert.Equal([milk.Product.Name], byProduct.Rows.Where(r => r.Style == "normal").Select(r => r.Cells[1]));
        Assert.Equal("K 12.00", byProduct.Rows.Single(r => r.Style == "total").Cells[5]);
        // The product filter leaves only the sugar's movement rows.
        var movement = await Reports.GetTableAsync("inventory-movement", Day(150), Day(149), productId: sugar.Product.Id);
        Assert.Equal([sugar.Product.Name], movement!.Rows.Select(r => r.Cells[1]));
    }

    [Fact]
    public async Task A_period_starts_and_ends_on_the_clients_own_clock()
    {
        // 22:00 UTC is midnight in Lusaka (UTC+2): the first sale opens the Lusaka day, the second closes it.
        var lusaka = TimeSpan.FromHours(2);
        var midnight = Day(90).AddHours(22);
        var first = await SellAsync(service.Admin, 11m, midnight, 11m);
        await SellAsync(service.Admin, 13m, midnight.AddDays(1), 13m);
        var from = midnight.ToOffset(lusaka);

        // The sale at the start of the period counts, and the one exactly a day later does not, so
        // the count is 1 and the total is 11.
        var summary = await Reports.GetSalesSummaryAsync(from, from.AddDays(1));
        Assert.Equal((1, 11m), (summary!.SaleCount, summary.Total));

        // Calls the table endpoint directly so that the client's UTC offset in minutes can be sent
        // with the ISO 8601 period bounds.
        async Task<ReportTableDto> TableAsync(string key, int offsetMinutes) =>
            (await service.Admin.GetFromJsonAsync<ReportTableDto>(
                $"reports/table/{key}?from={Uri.EscapeDataString(from.ToString("o"))}&to={Uri.EscapeDataString(from.AddDays(1).ToString("o"))}&utcOffsetMinutes={offsetMinutes}"))!;

        // The day is named in the client's time, and only the sale inside the period counts.
        var cash = await TableAsync("cash-flow", 120);
        Assert.Equal(from.ToString("ddd, dd MMM yyyy"), cash.Rows[0].Cells[0]);
        Assert.Equal("K 11.00", cash.Rows.Single(r => r.Style == "total").Cells[4]);
        // At +120 minutes the payment time reads 00:00 on the client's day.
        Assert.StartsWith(from.ToString("yyyy-MM-dd") + " 00:00", (await TableAsync("payments", 120)).Rows[0].Cells[0]);
        // On UTC the same sale falls on the day before; an offset beyond UTC+14 is held at +14.
        Assert.Equal(first.Sale.CreatedAt.ToString("ddd, dd MMM yyyy"), (await TableAsync("cash-flow", 0)).Rows[0].Cells[0]);
        // An offset of 2000 minutes exceeds the 840 of UTC+14, so the payment time is expected as
        // the sale's time shown at +14.
        Assert.StartsWith(first.Sale.CreatedAt.ToOffset(TimeSpan.FromHours(14)).ToString("yyyy-MM-dd HH:mm"), (await TableAsync("payments", 2000)).Rows[0].Cells[0]);
    }

    [Fact]
    public async Task One_shop_reports_its_own_figures_and_all_shops_add_them_up()
    {
        var shop = await new ShopsApiClient(service.Admin).CreateShopAsync(new SaveShopDto("S" + Guid.NewGuid().ToString("N")[..4], "Second shop", "", "", true));
        var day = Day(120).AddHours(12);
        await SellAsync(service.Admin, 30m, day, 30m);
        await SellAsync(ShopClient(shop.Id), 70m, day, 70m);

        // Joins the turnover report's rows that are not "normal" (shop headings and totals) into
        // label=value pairs separated by "|".
        async Task<string> TurnoverAsync(string? shopValue, bool grouped = false) =>
            string.Join("|", (await Reports.GetTableAsync("turnover-tax", Day(120), Day(119), shop: shopValue, groupByShop: grouped))!
                .Rows.Where(r => r.Style != "normal").Select(r => r.Cells[0] + "=" + r.Cells[1]));

        Assert.Equal("Total=K 30.00", await TurnoverAsync("main"));
        Assert.Equal("Total=K 70.00", await TurnoverAsync(shop.Id.ToString()));
        Assert.Equal("Total=K 100.00", await TurnoverAsync(null));
        // When grouped by shop, each shop gets a heading row and its own total before the grand
        // total of 100.
        Assert.Equal("SHOP: MAIN SHOP=|Main shop: Total=K 30.00|SHOP: SECOND SHOP=|Second shop: Total=K 70.00|Total=K 100.00",
            await TurnoverAsync("all", grouped: true));

        // The dashboard's summary follows the shop the till works in.
        Assert.Equal(70m, (await new ReportsApiClient(ShopClient(shop.Id)).GetSalesSummaryAsync(Day(120), Day(119)))!.Total);
        Assert.Equal(30m, (await Reports.GetSalesSummaryAsync(Day(120), Day(119)))!.Total);
    }
}
