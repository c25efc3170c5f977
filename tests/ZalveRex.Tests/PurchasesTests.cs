using ZalveRex.Services;

namespace ZalveRex.Tests;

/// <summary>Suppliers, purchases and the buying helpers.</summary>
public class PurchasesTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    private SuppliersApiClient Suppliers => new(service.Admin);
    private PurchasesApiClient Purchases => new(service.Admin);

    // The suffix starts with a letter: a search term of digits alone looks up a purchase number.
    private Task<SupplierDto> SupplierAsync(string name) => Suppliers.CreateSupplierAsync(new SaveSupplierDto(
        name + " s" + Guid.NewGuid().ToString("N")[..6], "Bwalya", null, "0977555111", null, null, null, null, "Lusaka", "Zambia", null, null, true));

    /// <summary>
    /// Dated daysAgo days back, which sets each purchase's age against the others. The reference is
    /// "DN-" plus daysAgo.
    /// </summary>
    private static SavePurchaseDto Purchase(Guid supplierId, int daysAgo, params PurchaseLineRequestDto[] lines) =>
        new(supplierId, DateTimeOffset.Now.AddDays(-daysAgo), "DN-" + daysAgo, null!, lines, null);

    [Fact]
    public async Task A_supplier_is_added_updated_and_listed_with_what_is_owed()
    {
        var supplier = await SupplierAsync("Zamfoods");
        var updated = await Suppliers.UpdateSupplierAsync(supplier.Id, new SaveSupplierDto(
            supplier.Name, "Bwalya M.", "0211 000", "0977555111", "orders@zamfoods.zm", "Plot 5", null, "Kabwata", "Lusaka", "Zambia", 5000m, "Tuesdays", true));
        Assert.Equal((5000m, "Kabwata"), (updated.CreditLimit, updated.Township));

        var product = await Shop.ProductAsync(service.Admin, 10m);
        // 4 × 6.25 puts 25 on the supplier's balance.
        await Purchases.CreatePurchaseAsync(Purchase(supplier.Id, 0, new PurchaseLineRequestDto(product.Id, 4, 6.25m)));
        // Part of the supplier's email address is enough to find it.
        var listed = Assert.Single(await Suppliers.GetSuppliersAsync("orders@zamfoods"));
        Assert.Equal((supplier.Id, 25m), (listed.Id, listed.Balance));
    }

    [Fact]
    public async Task A_purchase_puts_stock_in_and_an_edit_moves_it_by_the_difference()
    {
        var supplier = await SupplierAsync("Trade Kings");
        // The soap starts with 2 on hand and the salt with none.
        var soap = await Shop.ProductAsync(service.Admin, 12m, 2);
        var salt = await Shop.ProductAsync(service.Admin, 5m);

        var created = await Purchases.CreatePurchaseAsync(Purchase(supplier.Id, 0,
            new PurchaseLineRequestDto(soap.Id, 10, 4.5m, SellingPrice: 13m), new PurchaseLineRequestDto(salt.Id, 3, 2m)));
        Assert.Equal((51m, "Unpaid", 51m), (created.Total, created.PaymentStatus, created.Balance));
        Assert.Equal(13m * 10 + 5m * 3, created.SellingTotal);
        // Soap 2 + 10 = 12; salt 0 + 3.
        Assert.Equal((12m, 3m), (await Shop.OnHandAsync(service.Admin, soap.Id), await Shop.OnHandAsync(service.Admin, salt.Id)));

        Assert.Contains(await Purchases.GetPurchasesAsync(supplier.Name), p => p.Id == created.Id && p.Balance == 51m);
        var opened = await Purchases.GetPurchaseAsync(created.Id);
        // The lines come back in the order they were sent.
        Assert.Equal([soap.Id, salt.Id], opened.Lines.Select(l => l.ProductId));

        // Seven soaps instead of ten, and the salt never came.
        var edited = await Purchases.UpdatePurchaseAsync(created.Id, Purchase(supplier.Id, 0, new PurchaseLineRequestDto(soap.Id, 7, 4.5m)) with { Version = opened.Version });
        Assert.Equal(31.5m, edited.Total);
        // The soap drops by the 3 fewer: 12 - 3 = 9. The salt line is gone, so its 3 are taken
        // back out.
        Assert.Equal((9m, 0m), (await Shop.OnHandAsync(service.Admin, soap.Id), await Shop.OnHandAsync(service.Admin, salt.Id)));

        // An edit from a copy opened before that one is refused.
        var stale = await Assert.ThrowsAsync<ApiRequestException>(() =>
            Purchases.UpdatePurchaseAsync(created.Id, Purchase(supplier.Id, 0, new PurchaseLineRequestDto(soap.Id, 1, 4.5m)) with { Version = opened.Version }));
        Assert.Contains("changed by someone else", stale.Message);
        // The refused edit moves no stock.
        Assert.Equal(9m, await Shop.OnHandAsync(service.Admin, soap.Id));

        // A purchase with no lines.
        var empty = await Assert.ThrowsAsync<ApiRequestException>(() => Purchases.CreatePurchaseAsync(Purchase(supplier.Id, 0)));
        Assert.Contains("at least one item", empty.Message);
    }

    [Fact]
    public async Task A_supplier_payment_goes_to_the_oldest_open_purchases_first()
    {
        var supplier = await SupplierAsync("Parmalat");
        var milk = await Shop.ProductAsync(service.Admin, 20m);
        // The newer purchase is made first, so the oldest-first order comes from the purchase date
        // and not from when it was entered: 10 × 15 = 150 a day ago, 4 × 15 = 60 five days ago.
        var newer = await Purchases.CreatePurchaseAsync(Purchase(supplier.Id, 1, new PurchaseLineRequestDto(milk.Id, 10, 15m)));
        var older = await Purchases.CreatePurchaseAsync(Purchase(supplier.Id, 5, new PurchaseLineRequestDto(milk.Id, 4, 15m)));

        // 210.01 is one ngwee over the 150 + 60 owed.
        var over = await Assert.ThrowsAsync<ApiRequestException>(() => Suppliers.PayAsync(supplier.Id, Shop.Cash(210.01m)));
        Assert.Contains("cannot be more", over.Message);

        var paid = await Suppliers.PayAsync(supplier.Id, new PaymentDto(PaymentMethods.MobileMoney, 100m, "TX9"));
        Assert.Equal((210m, 110m), (paid.BalanceBefore, paid.BalanceAfter));
        // The 100 pays the older 60 in full, and the remaining 40 leaves 150 - 40 = 110 on the
        // newer.
        Assert.Equal([(older.Id, 60m, 0m), (newer.Id, 40m, 110m)], paid.Allocations.Select(a => (a.PurchaseId, a.Amount, a.BalanceAfter)));
        Assert.Equal("Paid", (await Purchases.GetPurchaseAsync(older.Id)).PaymentStatus);
        Assert.Equal([newer.Id], (await Purchases.GetPurchasesAsync(supplierId: supplier.Id, unpaidOnly: true)).Select(p => p.Id));
    }

    [Fact]
    public async Task The_buying_helpers_read_the_purchase_history()
    {
        var cheap = await SupplierAsync("Cheap");
        var dear = await SupplierAsync("Dear");
        var sugar = await Shop.ProductAsync(service.Admin, 30m, reorderLevel: 10);
        // Sugar is bought at 26 from Dear nine days ago, then from Cheap at 22 six days ago and at
        // 24 two days ago.
        await Purchases.CreatePurchaseAsync(Purchase(dear.Id, 9, new PurchaseLineRequestDto(sugar.Id, 2, 26m)));
        await Purchases.CreatePurchaseAsync(Purchase(cheap.Id, 6, new PurchaseLineRequestDto(sugar.Id, 2, 22m)));
        await Purchases.CreatePurchaseAsync(Purchase(cheap.Id, 2, new PurchaseLineRequestDto(sugar.Id, 2, 24m)));

        // From Dear, the last cost is 26. From any supplier, the last is Cheap's 24.
        var last = await Purchases.GetLastCostAsync(sugar.Id, dear.Id);
        Assert.Equal((26m, 24m, cheap.Name), (last.SupplierUnitCost, last.AnyUnitCost, last.AnySupplierName));

        var prices = await Purchases.GetBuyingPricesAsync(sugar.Id);
        // Cheap was last at 24 and lowest at 22 over two purchases; Dear was at 26 once.
        Assert.Equal([(cheap.Id, 24m, 22m, 2), (dear.Id, 26m, 26m, 1)],
            prices.Select(p => (p.SupplierId, p.LastUnitCost, p.LowestUnitCost, p.TimesBought)));

        var often = Assert.Single(await Purchases.GetOftenBoughtAsync(cheap.Id));
        Assert.Equal((sugar.Id, 2, 24m), (often.ProductId, often.TimesBought, often.LastUnitCost));

        // 6 on hand against a reordering level of 10, last bought from Cheap.
        var low = Assert.Single(await Purchases.GetRunningLowAsync(cheap.Id));
        // The suggestion of 4 brings the 6 back up to the level of 10.
        Assert.Equal((sugar.Id, 6m, 4m, 24m), (low.ProductId, low.OnHand, low.Suggested, low.LastUnitCost));
        // The sugar is listed only under the supplier it was last bought from.
        Assert.Empty(await Purchases.GetRunningLowAsync(dear.Id));
    }
}
