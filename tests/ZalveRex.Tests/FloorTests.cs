/*
 * Tests the shop-floor flow through the HTTP API. A staff member with the FloorTasks permission
 * reports damage, a missing tag and a shelf count; a manager lists, approves or rejects those
 * reports, and the losses report sums them. Stock-changing approvals are checked against inventory
 * movements.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ZalveRex.Services;

namespace ZalveRex.Tests;

/// <summary>Shop-floor reports, counts, the manager's answer and the losses.</summary>
public class FloorTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    [Fact]
    public async Task Floor_reports_and_a_count_are_sent_listed_approved_into_stock_or_rejected_and_summed_as_losses()
    {
        // This staff member has only the FloorTasks permission, so manager-only calls made with
        // this client should fail.
        var (_, picker) = await StaffTests.AddStaffAsync(service, "picker", "FloorTasks");
        var milk = await CatalogTests.AddProductAsync(service.Admin, "MILK-1", 2.5m, "600777");
        var inventory = new InventoryApiClient(service.Admin);
        await inventory.RecordMovementAsync(milk.Id, "GoodsReceived", 10m, null);

        // The search finds the product by barcode and shows the 10 units received.
        var found = await picker.GetFromJsonAsync<JsonElement>("floor/products?q=600777");
        Assert.Equal(10m, Assert.Single(found.EnumerateArray().ToList()).GetProperty("onHand").GetDecimal());

        // Sent as the photo, then compared byte for byte when read back.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 7];
        var damaged = await SendAsync(picker, "floor/reports", new { productId = milk.Id, kind = "Damaged", quantity = 2m, note = "torn", photoBase64 = Convert.ToBase64String(png) });
        // Saved so the tests below can reject it.
        var tag = await SendAsync(picker, "floor/reports", new { productId = milk.Id, kind = "MissingTag" });
        // The same open tag report is not sent twice.
        Assert.Equal(tag.GetProperty("id").GetGuid(), (await SendAsync(picker, "floor/reports", new { productId = milk.Id, kind = "missingtag" })).GetProperty("id").GetGuid());
        // Two counts of the same product are summed, 5 + 3 = 8, giving one differing product.
        var count = await SendAsync(picker, "floor/counts", new { items = new[] { new { productId = milk.Id, counted = 5m }, new { productId = milk.Id, counted = 3m } } });
        Assert.Equal(1, count.GetProperty("differing").GetInt32());
        // An Expired report sent without a quantity is refused as a bad request.
        Assert.Equal(HttpStatusCode.BadRequest, (await picker.PostAsJsonAsync("floor/reports", new { productId = milk.Id, kind = "Expired" })).StatusCode);

        var summary = await service.Admin.GetFromJsonAsync<JsonElement>("floor/reports/summary");
        // Three reports are counted: damaged, missing tag and the count.
        Assert.Equal(3, summary.GetProperty("total").GetInt32());
        var floor = new FloorApiClient(service.Admin);
        var open = await floor.GetReportsAsync("Open", null, 30);
        // Open reports are listed newest first.
        Assert.Equal(["Count", "MissingTag", "Damaged"], open.Select(r => r.Kind));
        var shelf = open[0];
        // The count report: 8 counted against 10 on hand, a difference of −2.
        Assert.Equal((8m, 10m, -2m), (shelf.Quantity, shelf.SystemQuantity, shelf.Difference));
        Assert.Equal(png, await floor.GetPhotoAsync(damaged.GetProperty("id").GetGuid()));

        // Only a manager answers; a stock-changing answer is a stock movement.
        await Assert.ThrowsAsync<ApiRequestException>(() => new FloorApiClient(picker).RejectAsync(tag.GetProperty("id").GetGuid(), null));
        // Two damaged units at 2.5 each are valued at −5.
        Assert.Equal(-5m, (await floor.ApproveAsync(damaged.GetProperty("id").GetGuid(), "ok", null)).Value);
        // Approving the count applies its −2 difference to stock.
        Assert.Equal(-2m, (await floor.ApproveAsync(shelf.Id, null, null)).AppliedQuantity);
        Assert.Equal("Rejected", (await floor.RejectAsync(tag.GetProperty("id").GetGuid(), "tag is there")).Status);
        // An approved report cannot be approved again.
        await Assert.ThrowsAsync<ApiRequestException>(() => floor.ApproveAsync(shelf.Id, null, null));
        // 10 − 2 damaged − 2 from the count leaves 6 on hand.
        Assert.Equal(6m, Assert.Single(await inventory.GetInventoryAsync("MILK-1")).OnHand);
        Assert.Contains(await inventory.GetMovementsAsync(milk.Id), m => m.ReasonName == "Damaged" && m.Quantity == -2m);

        var losses = await floor.GetLossesAsync(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddMinutes(1));
        // Losses add the two approved values, −5 + −5 = −10; nothing was found.
        Assert.Equal((-10m, 0m), (losses.Lost, losses.Found));
        Assert.Equal(["Count", "Damaged"], losses.ByKind.Select(k => k.Reason).Order());
        // Both losses were reported by the one staff member and concern the one product.
        Assert.Equal((2, -10m), (losses.ByPerson.Single().Count, losses.ByProduct.Single().Value));
        // The losses report is forbidden to floor staff.
        Assert.Equal(HttpStatusCode.Forbidden, (await picker.GetAsync("floor/losses")).StatusCode);
    }

    private static async Task<JsonElement> SendAsync(HttpClient client, string url, object body)
    {
        using var response = await client.PostAsJsonAsync(url, body);
        // Throws ApiRequestException built from the response, so a refusal stops the test with the
        // server's message.
        if (!response.IsSuccessStatusCode) throw await ApiRequestException.FromResponseAsync(response);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }
}
