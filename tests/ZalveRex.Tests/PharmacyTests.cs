using ZalveRex.Services;

namespace ZalveRex.Tests;

/// <summary>
/// The business type is "Pharmacy", and one instance is shared by every test in PharmacyTests
/// through IClassFixture.
/// </summary>
public class PharmacyService : ServiceFixture
{
    protected override string BusinessType => "Pharmacy";
}

/// <summary>Batches and expiry, prescription-only medicine and loose units.</summary>
public class PharmacyTests(PharmacyService service) : IClassFixture<PharmacyService>
{
    /// <summary>
    /// A new client is built on each use, over the admin's HttpClient.
    /// </summary>
    private PharmacyApiClient Pharmacy => new(service.Admin);
    /// <summary>
    /// This date is read once, when the class loads, and every expiry below is an offset from it.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    [Fact]
    public async Task Batches_are_opened_bought_sold_soonest_expiry_first_and_written_off()
    {
        var pills = await CatalogTests.AddProductAsync(service.Admin, "AMOX-500", 30m, pharmacy: new PharmacyDto("Amoxicillin", "500mg", "Capsule"));
        Assert.Equal("Amoxicillin", pills.Pharmacy!.GenericName);
        await new InventoryApiClient(service.Admin).RecordMovementAsync(pills.Id, "GoodsReceived", 10m, null);
        // The 10 received above are the 10 this opening batch records. It expires in 10 days,
        // before NEW-2 at 400, so it is sold first.
        await Pharmacy.AddOpeningBatchAsync(pills.Id, "OLD-1", Today.AddDays(10), 10m);

        var supplier = await new SuppliersApiClient(service.Admin).CreateSupplierAsync(
            new SaveSupplierDto("Medico", null, null, null, null, null, null, null, null, null, null, null, true));
        // Twenty more go into batch NEW-2, which makes 30 on hand across two batches.
        await new PurchasesApiClient(service.Admin).CreatePurchaseAsync(new SavePurchaseDto(supplier.Id, DateTimeOffset.UtcNow, "INV-1", "",
            [new PurchaseLineRequestDto(pills.Id, 20m, 12m, null, "NEW-2", Today.AddDays(400))], null));

        // A sale of 12 empties the soonest batch and takes 2 from the next.
        await CatalogTests.SellAsync(service.Admin, pills.Id, 360m, 12m);
        var batches = await Pharmacy.GetBatchesAsync(null, pills.Id);
        // OLD-1 is emptied and no longer listed. NEW-2 keeps 20 - 2 = 18.
        Assert.Equal([("NEW-2", 18m)], batches.Select(b => (b.BatchNumber, b.Quantity)));
        // With 30, nothing is listed, because the only batch left expires in 400 days.
        Assert.Empty(await Pharmacy.GetBatchesAsync(30, pills.Id));

        var written = await Pharmacy.WriteOffAsync(batches[0].Id);
        Assert.Equal(18m, written.Quantity);
        // A second write-off of the same batch is not refused and takes 0.
        Assert.Equal(0m, (await Pharmacy.WriteOffAsync(batches[0].Id)).Quantity);
        // 30 in, 12 sold and 18 written off leaves 0 on hand.
        Assert.Equal(0m, Assert.Single(await new InventoryApiClient(service.Admin).GetInventoryAsync("AMOX-500")).OnHand);
    }

    [Fact]
    public async Task A_write_off_by_someone_who_is_not_an_admin_is_refused()
    {
        var syrup = await CatalogTests.AddProductAsync(service.Admin, "SYRUP-1", pharmacy: new PharmacyDto());
        await new InventoryApiClient(service.Admin).RecordMovementAsync(syrup.Id, "GoodsReceived", 3m, null);
        await Pharmacy.AddOpeningBatchAsync(syrup.Id, "S1", Today.AddDays(-1), 3m);
        var batch = Assert.Single(await Pharmacy.GetBatchesAsync(0, syrup.Id));
        // A batch that expired yesterday is still listed with 0, and its DaysLeft is negative.
        Assert.Equal(-1, batch.DaysLeft);

        // The clerk has Sell, Products and Stock but is not an admin.
        var (_, clerk) = await StaffTests.AddStaffAsync(service, "clerk", "Sell", "Products", "Stock");
        await Assert.ThrowsAsync<ApiRequestException>(() => new PharmacyApiClient(clerk).WriteOffAsync(batch.Id));
        // The refused write-off leaves all 3 in the batch.
        Assert.Equal(3m, Assert.Single(await Pharmacy.GetBatchesAsync(0, syrup.Id)).Quantity);
    }

    [Fact]
    public async Task Prescription_only_medicine_needs_its_prescription_and_loose_units_sell_out_of_the_pack()
    {
        var pack = await CatalogTests.AddProductAsync(service.Admin, "TRAM-50", 200m, pharmacy: new PharmacyDto("Tramadol", "50mg", "Tablet", PrescriptionOnly: true));
        await new InventoryApiClient(service.Admin).RecordMovementAsync(pack.Id, "GoodsReceived", 2m, null);
        // An unknown id is passed over, and only the prescription-only product's name comes back.
        Assert.Equal([pack.Name], await Pharmacy.PrescriptionOnlyAsync([pack.Id, Guid.NewGuid()]));

        await Pharmacy.SaveLooseAsync(pack.Id, "tablet", 20m, 12m);
        var tablet = Assert.Single(await Pharmacy.GetLooseAsync(pack.Id));
        // The unit name comes back capitalised. There are 20 tablets to a pack, at 12 each.
        Assert.Equal(("Tablet", 20m, 12m), (tablet.UnitName, tablet.UnitsPerPack, tablet.Price));
        // The loose unit is prescription-only like its pack.
        Assert.Equal([tablet.Name], await Pharmacy.PrescriptionOnlyAsync([tablet.ProductId]));

        var sales = new SalesApiClient(service.Admin);
        // Ten tablets at 12 comes to 120, paid in full in cash.
        CreateSaleDto Sale(PrescriptionDto? rx) => new(null, null, [new SaleLineDto(tablet.ProductId, 10m, 0m)],
            [new PaymentDto("Cash", 120m, null)], null, Prescription: rx);
        // A prescriber of only whitespace counts as missing.
        var refused = await Assert.ThrowsAsync<ApiRequestException>(() => sales.CreateSaleAsync(Sale(new PrescriptionDto("Ann Banda", " "))));
        Assert.Contains("prescriber", refused.Message);
        await sales.CreateSaleAsync(Sale(new PrescriptionDto("Ann Banda", "Dr Phiri", "RX-1")));
        // Ten tablets of a twenty-tablet pack take half a pack.
        Assert.Equal(1.5m, Assert.Single(await new InventoryApiClient(service.Admin).GetInventoryAsync("TRAM-50")).OnHand);
    }
}
