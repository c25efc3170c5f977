/*
 * Checks manual stock movements through InventoryApiClient: which reasons are offered, how each
 * one changes the count, the low-stock flag, the movement history and the per-shop view, and which
 * movements are refused without changing stock.
 */
using ZalveRex.Services;

namespace ZalveRex.Tests;

/// <summary>The stock list, movements, manual changes and the reasons.</summary>
public class StockTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    private InventoryApiClient Inventory => new(service.Admin);

    [Fact]
    public async Task Manual_movements_change_stock_as_their_reason_says_and_show_in_the_list_movements_and_shops()
    {
        var reasons = await Inventory.GetReasonsAsync();
        Assert.Contains(reasons, r => r.Code == "Breakage" && r.Direction < 0);
        // Sale isn't offered as a manual reason.
        Assert.DoesNotContain(reasons, r => r.Code == "Sale");

        var soap = await CatalogTests.AddProductAsync(service.Admin, "SOAP-1", reorderLevel: 5m);
        // 10 in, 3 broken, then a −2 correction: 10 → 7 → 5.
        Assert.Equal(10m, (await Inventory.RecordMovementAsync(soap.Id, "GoodsReceived", 10m, null)).OnHand);
        // A stock-out reason takes the count off whatever sign is typed; a correction keeps its sign.
        Assert.Equal(7m, (await Inventory.RecordMovementAsync(soap.Id, "Breakage", 3m, "dropped")).OnHand);
        Assert.Equal(5m, (await Inventory.RecordMovementAsync(soap.Id, "CountCorrection", -2m, "shelf count")).OnHand);

        var row = Assert.Single(await Inventory.GetInventoryAsync("SOAP-1"));
        // With a reorder level of 5, exactly 5 on hand already counts as low.
        Assert.Equal((5m, true), (row.OnHand, row.IsLow));
        var movements = await Inventory.GetMovementsAsync(soap.Id);
        // Movements come newest first, each with the signed quantity it took.
        Assert.Equal(["Count correction", "Breakage", "Goods Received"], movements.Select(m => m.ReasonName));
        Assert.Equal([-2m, -3m, 10m], movements.Select(m => m.Quantity));

        var shops = await new AutoShopApiClient(service.Admin).GetStockByShopAsync(soap.Id);
        // The main shop is the row with no ShopId, and it is the current one.
        var main = Assert.Single(shops, s => s.ShopId is null);
        Assert.Equal(("Main shop", 5m, true), (main.Name, main.OnHand, main.IsCurrent));
    }

    [Fact]
    public async Task A_movement_below_zero_without_a_reason_or_without_a_required_note_is_refused()
    {
        var tea = await CatalogTests.AddProductAsync(service.Admin, "TEA-1");
        await Inventory.RecordMovementAsync(tea.Id, "Purchase", 2m, null);

        // 2 on hand less 3 damaged would go below zero, so it is refused.
        var below = await Assert.ThrowsAsync<ApiRequestException>(() => Inventory.RecordMovementAsync(tea.Id, "Damaged", 3m, null));
        Assert.Contains("below zero", below.Message);
        // Sale can't be recorded by hand, and a correction with a blank note is refused.
        await Assert.ThrowsAsync<ApiRequestException>(() => Inventory.RecordMovementAsync(tea.Id, "Sale", 1m, null));
        var note = await Assert.ThrowsAsync<ApiRequestException>(() => Inventory.RecordMovementAsync(tea.Id, "CountCorrection", 1m, " "));
        Assert.Contains("note is required", note.Message);

        // None of the refusals changed the 2 on hand.
        Assert.Equal(2m, Assert.Single(await Inventory.GetInventoryAsync("TEA-1")).OnHand);
    }
}
