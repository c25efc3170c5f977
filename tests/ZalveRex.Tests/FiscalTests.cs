/*
 * Drives fiscal signing end to end through the HTTP API, with an in-process VSDC server that
 * records every request it receives and keeps per-device state. FiscalService starts that server
 * on a free port before the main service. Each test saves fiscal settings with its own TPIN, so
 * the device records and receipt numbers of different tests stay apart. A test then creates
 * products and sales or returns and polls until the background FiscalWorker sets a status. Device
 * state is read only under its Gate lock, because the server's request handlers change it
 * concurrently. Polling is bounded at 90 seconds; when it times out, the assertion that follows
 * reports the failure.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZalveRex.Api.Data;
using ZalveRex.Api.Fiscal;
using ZalveRex.Services;
using ZalveRex.Stubs.Vsdc;

namespace ZalveRex.Tests;

/// <summary>The service with the VSDC stand-in (stubs/Vsdc) running beside it.</summary>
public class FiscalService : ServiceFixture, IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync; not usable before the fixture has started.
    /// </summary>
    public WebApplication Vsdc { get; private set; } = null!;
    public string VsdcUrl { get; private set; } = "";
    /// <summary>
    /// Resolved from the VSDC app's own container, so the tests see the same state object its
    /// handlers write to.
    /// </summary>
    public VsdcState Device => Vsdc.Services.GetRequiredService<VsdcState>();

    /// <summary>
    /// Explicit interface members, so xUnit calls these, and they in turn call the ServiceFixture
    /// lifetime methods.
    /// </summary>
    async Task IAsyncLifetime.InitializeAsync()
    {
        // Port 0 lets the OS pick a free port, so parallel runs do not collide.
        Vsdc = VsdcServer.Create(["--urls", "http://127.0.0.1:0"]);
        await Vsdc.StartAsync();
        // The bound address is known only after StartAsync, which is why it is read here.
        VsdcUrl = Vsdc.Urls.First();
        // The VSDC server is up before the service starts, so a test can point settings at VsdcUrl
        // right away.
        await InitializeAsync();
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        await DisposeAsync();
        // Shut down after the service, so nothing is still sending to the VSDC server while it
        // stops.
        await Vsdc.DisposeAsync();
    }
}

/// <summary>Fiscal settings, codes, and sales and returns signed by FiscalWorker.</summary>
public class FiscalTests(FiscalService service) : IClassFixture<FiscalService>
{
    /// <summary>
    /// A new client each time over the same admin HttpClient; it carries no state of its own.
    /// </summary>
    private FiscalApiClient Fiscal => new(service.Admin);
    private SalesApiClient Sales => new(service.Admin);

    /// <summary>
    /// BranchId is always 000 and DeviceSerial is derived from the TPIN, e.g. 1000000001 gives
    /// SN-1000000001, which the settings test reads back from the device.
    /// </summary>
    private Task<FiscalSettingsDto> SaveAsync(string mode, string tpin, string? url = null, object? shops = null) =>
        Fiscal.SaveSettingsAsync(new { Mode = mode, Tpin = tpin, BranchId = "000", VsdcUrl = url, DeviceSerial = "SN-" + tpin, Shops = shops });

    /// <summary>A product with stock and a tax of its own, with that tax's ZRA code and an item class when given.</summary>
    private async Task<(ProductDto Product, Guid TaxId)> ProductAsync(decimal price, string? zraTax, string? itemClass = null)
    {
        // A random eight-character suffix keeps product and tax names unique across tests that
        // share one database.
        var name = "F" + Guid.NewGuid().ToString("N")[..8];
        var tax = await new TaxCategoriesApiClient(service.Admin).CreateAsync(new SaveTaxCategoryDto("VAT " + name, 16, true));
        var product = await new ProductsApiClient(service.Admin).CreateProductAsync(new CreateProductDto(
            name, "Fiscal " + name, "", price, null, null, false, null, tax!.Id, null!));
        // Ten units received, so sales and returns have stock and the live test can check the
        // on-hand figure, 10 − 3 + 1 = 8.
        await new InventoryApiClient(service.Admin).RecordMovementAsync(product.Id, "GoodsReceived", 10, null);
        // Passing null leaves the tax without a code, which the refused-invoice test uses to force
        // a failure.
        if (zraTax != null) await Fiscal.SaveTaxCodeAsync(tax.Id, zraTax);
        if (itemClass != null)
            await Fiscal.SaveItemCodeAsync(new ItemCodeRow { ProductId = product.Id, ItemClassCode = itemClass, PackagingUnitCode = "NT", QuantityUnitCode = "U" });
        return (product, tax.Id);
    }

    /// <summary>
    /// Pays exactly price × quantity in cash, e.g. 116 × 3 = 348, so the sale is fully paid.
    /// </summary>
    private static Task<SaleDto> SellAsync(HttpClient http, ProductDto product, decimal quantity = 1) =>
        new SalesApiClient(http).CreateSaleAsync(new CreateSaleDto(null, null, [new SaleLineDto(product.Id, quantity, 0)],
            [new PaymentDto(PaymentMethods.Cash, product.UnitPrice * quantity, null)], null));

    /// <summary>Waits (bounded) for the background worker.</summary>
    private static async Task UntilAsync(Func<Task<bool>> done)
    {
        // Polls every 200 ms until the condition holds or 90 seconds pass, then returns without
        // throwing.
        for (var deadline = DateTime.UtcNow.AddSeconds(90); !await done() && DateTime.UtcNow < deadline;)
            await Task.Delay(200);
    }

    private static async Task<SaleFiscalDto> WaitAsync(Func<Task<SaleFiscalDto?>> read, string status = "Signed")
    {
        // Returns only after the requested status is seen, or after the timeout; IsType then fails
        // on a missing record.
        await UntilAsync(async () => (await read())?.Status == status);
        return Assert.IsType<SaleFiscalDto>(await read());
    }

    /// <summary>Every signed Live document has had its stock reported.</summary>
    private Task StockSentAsync() => UntilAsync(async () => (await Fiscal.GetStatusAsync()).StockWaiting == 0);

    /// <summary>
    /// The status argument lets callers wait for Failed as well as Signed.
    /// </summary>
    private Task<SaleFiscalDto> SignedAsync(Guid saleId, string status = "Signed") =>
        WaitAsync(async () => (await Sales.GetSaleAsync(saleId))!.Fiscal, status);

    /// <summary>
    /// A sale and its return both have documents with the same SaleId; ordering by SoldAt and
    /// taking the first picks the sale's own.
    /// </summary>
    private async Task<FiscalDocumentDto> DocumentAsync(Guid saleId) =>
        (await Fiscal.GetDocumentsAsync(null)).OrderBy(d => d.SoldAt).First(d => d.SaleId == saleId);

    private JsonObject Invoice(string tpin, string cis)
    {
        // Throws if the device never received that invoice number, which is itself a failure of
        // the test.
        lock (service.Device.Gate) return service.Device.Device(tpin, "000").Invoices[cis].Invoice;
    }

    [Fact]
    public async Task Settings_are_saved_and_the_device_is_tested_and_initialised()
    {
        // The random code keeps each run's shop distinct.
        var shop = await new ShopsApiClient(service.Admin).CreateShopAsync(new SaveShopDto("B" + Guid.NewGuid().ToString("N")[..4], "Branch shop", "", "", true));

        // Test mode needs no device address, and a shop can be mapped to its own branch id.
        var saved = await SaveAsync("Test", "1000000001", shops: new[] { new { ShopId = shop.Id, BranchId = "001" } });
        Assert.Equal(("Test", "1000000001", "000"), (saved.Mode, saved.Tpin, saved.BranchId));
        Assert.Equal("001", saved.Shops.Single(s => s.ShopId == shop.Id).BranchId);
        // In Test mode the connection test succeeds without contacting any device.
        var test = await Fiscal.TestAsync();
        Assert.True(test.Ok);
        Assert.StartsWith("Test mode", test.Message);

        // Live needs the device's address; a TPIN has 10 digits.
        var refused = await Assert.ThrowsAsync<ApiRequestException>(() => SaveAsync("Live", "1000000001"));
        // Live mode without a VSDC address is refused when saved.
        Assert.Contains("VSDC address", refused.Message);
        // A three-digit TPIN is refused because it is not 10 digits.
        Assert.Contains("10 digits", (await Assert.ThrowsAsync<ApiRequestException>(() => SaveAsync("Test", "123"))).Message);

        // With the address set, the test call initialises the device for this TPIN and branch 000.
        await SaveAsync("Live", "1000000001", service.VsdcUrl);
        test = await Fiscal.TestAsync();
        Assert.True(test.Ok, test.Message);
        ZalveRex.Stubs.Vsdc.VsdcDevice device;
        // The device record is read under Gate, as its handlers may change it meanwhile.
        lock (service.Device.Gate) device = service.Device.Device("1000000001", "000");
        Assert.Equal("SN-1000000001", device.Serial);
        Assert.Contains($"SDC id {device.SdcId}", test.Message);
        var settings = await Fiscal.GetSettingsAsync();
        Assert.Equal((device.SdcId, device.MrcNo), (settings.SdcId, settings.MrcNo));
        Assert.NotNull(settings.InitializedAt);
        // A second test call reports the device as already initialised.
        Assert.Contains("already initialised", (await Fiscal.TestAsync()).Message);

        // A device that doesn't answer is reported, not thrown.
        await SaveAsync("Live", "1000000001", "http://127.0.0.1:1");
        // Port 1 gets no answer; the failure comes back as Ok false rather than an exception.
        Assert.False((await Fiscal.TestAsync()).Ok);
        // Fiscal mode is turned off again at the end.
        await SaveAsync("Off", "1000000001");
    }

    [Fact]
    public async Task Tax_and_item_codes_are_kept_and_the_code_lists_are_pulled_from_the_device()
    {
        var (product, taxId) = await ProductAsync(10m, null);
        var (other, _) = await ProductAsync(10m, null);

        // The code is saved in lower case and read back upper case.
        await Fiscal.SaveTaxCodeAsync(taxId, "a");
        var taxes = await Fiscal.GetTaxCodesAsync();
        Assert.Equal("A", taxes.Single(t => t.TaxCategoryId == taxId).ZraTaxCode);
        // The list also carries a row with an empty TaxCategoryId.
        Assert.Contains(taxes, t => t.TaxCategoryId == Guid.Empty);
        // A code outside the accepted tax types is refused.
        Assert.Contains("ZRA's tax types", (await Assert.ThrowsAsync<ApiRequestException>(() => Fiscal.SaveTaxCodeAsync(taxId, "Q"))).Message);

        // The padded class code is stored trimmed, as the next assertion shows.
        await Fiscal.SaveItemCodeAsync(new ItemCodeRow { ProductId = product.Id, ItemClassCode = " 50202300 ", PackagingUnitCode = "BX", QuantityUnitCode = "U" });
        var item = Assert.Single(await Fiscal.GetItemCodesAsync(product.Name, false));
        Assert.Equal(("50202300", "BX", "U"), (item.ItemClassCode, item.PackagingUnitCode, item.QuantityUnitCode));
        // With the second argument true, the list holds only products still lacking item codes, so
        // the coded product is absent.
        var missing = await Fiscal.GetItemCodesAsync(null, true);
        Assert.Contains(missing, r => r.ProductId == other.Id);
        Assert.DoesNotContain(missing, r => r.ProductId == product.Id);

        // The device answers with the codes it holds.
        await SaveAsync("Live", "1000000002", service.VsdcUrl);
        // Seeds one item on the device so the refresh below has an item class to pull.
        lock (service.Device.Gate)
            service.Device.Device("1000000002", "000").Items["ZM2BXU0000001"] = new JsonObject
                { ["itemClsCd"] = "50202300", ["vatCatCd"] = "A", ["qtyUnitCd"] = "U", ["pkgUnitCd"] = "BX" };
        var pulled = await Fiscal.RefreshCodesAsync();
        // The refresh reports three codes and one item class taken from the device.
        Assert.Equal((3, 1), (pulled.Codes, pulled.ItemClasses));
        Assert.Equal(["A"], (await Fiscal.GetCodeListAsync("04")).Select(c => c.Code));
        Assert.Equal(["BX"], (await Fiscal.GetCodeListAsync("17")).Select(c => c.Code));
        // A search on part of the class code finds it.
        Assert.Equal("50202300", Assert.Single(await Fiscal.FindItemClassesAsync("0202")).Code);
        // A one-character query returns nothing, even though that character occurs in the class
        // code.
        Assert.Empty(await Fiscal.FindItemClassesAsync("5"));
        Assert.NotNull((await Fiscal.GetSettingsAsync()).CodesUpdatedAt);
        await SaveAsync("Off", "1000000002");
    }

    [Fact]
    public async Task In_test_mode_a_sale_and_its_return_are_signed_without_a_device()
    {
        await SaveAsync("Test", "1000000003");
        var (product, _) = await ProductAsync(58m, "A");

        // A sale made in Test mode is marked IsTest at once, before any signing.
        var sale = await SellAsync(service.Admin, product, 2);
        Assert.True(sale.Fiscal!.IsTest);
        var signed = await SignedAsync(sale.Id);
        // Test receipts are numbered from the sale number, e.g. sale 57 gives TEST-57; returns use
        // TEST-CN-.
        Assert.Equal($"TEST-{sale.Number}", signed.ReceiptNumber);
        Assert.StartsWith("TEST NOT A ZRA INVOICE|1000000003|000|", signed.QrCode);
        Assert.Equal("1000000003", signed.Tpin);

        // The return asks for one unit back, restocked, and refunds its 58 in cash.
        var returnable = await Sales.GetReturnableAsync(sale.Id);
        var ret = await Sales.CreateReturnAsync(sale.Id, new CreateReturnDto(returnable!.Reasons[0].Code, null,
            [new ReturnLineRequestDto(returnable.Lines[0].SaleLineId, 1, true)], [new RefundDto(PaymentMethods.Cash, 58m, null)],
            ServiceFixture.AdminUser, ServiceFixture.AdminPassword));
        // The return gets its own fiscal record and is signed in the same way as the sale.
        var credit = await WaitAsync(async () => (await Sales.GetReturnAsync(ret.Id))!.Fiscal);
        Assert.Equal($"TEST-CN-{ret.Number}", credit.ReceiptNumber);

        var status = await Fiscal.GetStatusAsync();
        // Nothing is left pending once both documents are signed.
        Assert.Equal(("Test", 0), (status.Mode, status.Pending));
        // The sale and its return each add a signed document under the same SaleId, two in all.
        Assert.Equal(2, (await Fiscal.GetDocumentsAsync("Signed")).Count(d => d.SaleId == sale.Id));
    }

    [Fact]
    public async Task In_live_mode_the_device_registers_the_item_signs_the_sale_and_return_and_gets_the_stock()
    {
        const string tpin = "1000000004";
        await SaveAsync("Live", tpin, service.VsdcUrl);
        var (product, _) = await ProductAsync(116m, "A", "50202300");
        // The item code joins the saved NT and U unit codes with the product number padded to
        // seven digits, e.g. product 42 gives ZM2NTU0000042.
        var itemCode = $"ZM2NTU{product.ProductNumber:D7}";

        var sale = await SellAsync(service.Admin, product, 3);
        var signed = await SignedAsync(sale.Id);
        Assert.Equal("Live", signed.Mode);
        var invoice = Invoice(tpin, $"PS-{sale.Number}");
        // Three at 116 gives 348; with 16% tax included, 348 × 16 ÷ 116 = 48 tax.
        Assert.Equal(("S", 348m, 48m), (invoice["rcptTyCd"]!.GetValue<string>(), invoice["totAmt"]!.GetValue<decimal>(), invoice["taxAmtA"]!.GetValue<decimal>()));
        var line = invoice["itemList"]![0]!;
        Assert.Equal((itemCode, "50202300", "Fiscal " + product.Sku, 3m), (line["itemCd"]!.GetValue<string>(),
            line["itemClsCd"]!.GetValue<string>(), line["itemNm"]!.GetValue<string>(), line["qty"]!.GetValue<decimal>()));
        // The receipt's QR code leads to the invoice on the device.
        var qr = await new HttpClient().GetStringAsync(signed.QrCode);
        // The QR link is fetched over HTTP, and the device's answer names this sale's invoice
        // number.
        Assert.Contains($"\"cisInvcNo\":\"PS-{sale.Number}\"", qr);
        // The item code registered on the device is stored back on the product.
        Assert.Equal(itemCode, Assert.Single(await Fiscal.GetItemCodesAsync(product.Name, false)).ZraItemCode);

        var returnable = await Sales.GetReturnableAsync(sale.Id);
        var ret = await Sales.CreateReturnAsync(sale.Id, new CreateReturnDto(returnable!.Reasons[0].Code, null,
            [new ReturnLineRequestDto(returnable.Lines[0].SaleLineId, 1, true)], [new RefundDto(PaymentMethods.Cash, 116m, null)],
            ServiceFixture.AdminUser, ServiceFixture.AdminPassword));
        var credit = await WaitAsync(async () => (await Sales.GetReturnAsync(ret.Id))!.Fiscal);
        var note = Invoice(tpin, $"CN-{ret.Number}");
        // The credit note refers to the sale's receipt number as its original invoice.
        Assert.Equal(("R", long.Parse(signed.ReceiptNumber!)), (note["rcptTyCd"]!.GetValue<string>(), note["orgInvcNo"]!.GetValue<long>()));
        // The device numbers receipts one after another, so the credit note follows the sale by
        // one.
        Assert.Equal(long.Parse(signed.ReceiptNumber!) + 1, long.Parse(credit.ReceiptNumber!));

        // The stock each document moved is reported after it, with what is on hand.
        await UntilAsync(() => { lock (service.Device.Gate) return Task.FromResult(service.Device.Device(tpin, "000").StockMoves.Count == 2); });
        // Everything below reads device state, so it stays inside one lock.
        lock (service.Device.Gate)
        {
            var device = service.Device.Device(tpin, "000");
            // One stock move is reported for the sale and one for the return, in that order.
            Assert.Equal(["11", "03"], device.StockMoves.Values.Select(m => m["sarTyCd"]!.GetValue<string>()));
            // 10 received − 3 sold + 1 restocked = 8 on hand.
            Assert.Equal(8m, device.OnHand[itemCode]);
            // Only requests carrying this test's TPIN are compared: item registration comes first,
            // then for each document its invoice, its stock move and the stock master.
            Assert.Equal(["/items/saveItem", "/trnsSales/saveSales", "/stock/saveStockItems", "/stockMaster/saveStockMaster",
                "/trnsSales/saveSales", "/stock/saveStockItems", "/stockMaster/saveStockMaster"],
                service.Device.Received.Where(r => r.Body["tpin"]?.GetValue<string>() == tpin).Select(r => r.Path));
        }
    }

    [Fact]
    public async Task A_device_that_is_down_is_retried_after_a_pause_oldest_invoice_first()
    {
        const string tpin = "1000000005";
        // The device's address answers 404: a passing failure.
        await SaveAsync("Live", tpin, service.VsdcUrl + "/down");
        var (product, _) = await ProductAsync(20m, "A", "50202300");

        // The first sale's send gets HTTP 404 from the /down path.
        var first = await SellAsync(service.Admin, product);
        // Waits only for a first attempt to be recorded, not for signing.
        await UntilAsync(async () => (await DocumentAsync(first.Id)).Attempts > 0);
        var failed = await DocumentAsync(first.Id);
        // After one failed attempt the document stays Pending; the next assertions show the error
        // reported in its own record and in the status.
        Assert.Equal(("Pending", 1), (failed.Status, failed.Attempts));
        Assert.Contains("HTTP 404", failed.LastError);
        var status = await Fiscal.GetStatusAsync();
        Assert.Equal((1, failed.LastError), (status.Pending, status.LastError));

        // The device is back, but the first invoice is in its pause and the second waits behind it.
        await SaveAsync("Live", tpin, service.VsdcUrl);
        // The address is fixed before the second sale, so only the pause is holding the first.
        var second = await SellAsync(service.Admin, product);
        // The worker is woken by hand rather than waiting for its own cycle.
        FiscalWorker.Wake();
        await Task.Delay(1500);
        // The first invoice is still in its pause, so no second attempt is made yet.
        Assert.Equal(1, (await DocumentAsync(first.Id)).Attempts);
        // The second sale is not tried while an older invoice waits, so it still has 0 attempts.
        Assert.Equal(("Pending", 0), ((await DocumentAsync(second.Id)).Status, (await DocumentAsync(second.Id)).Attempts));
        // The oldest pending time belongs to the first sale, made before the second.
        Assert.True((await Fiscal.GetStatusAsync()).OldestPendingAt < second.CreatedAt);

        // Send now: both go, the older first.
        await Fiscal.RetryAsync(failed.Id);
        // Retrying the first sends both; consecutive receipt numbers with the first lower show
        // they went oldest first.
        var receipts = new[] { await SignedAsync(first.Id), await SignedAsync(second.Id) }.Select(f => long.Parse(f.ReceiptNumber!)).ToList();
        Assert.Equal(receipts[0] + 1, receipts[1]);
        // The manual retry counts as the first sale's second attempt.
        Assert.Equal(2, (await DocumentAsync(first.Id)).Attempts);
        // Waits for stock reports so they do not carry over into later tests.
        await StockSentAsync();
    }

    [Fact]
    public async Task A_refused_invoice_is_kept_with_its_error_until_it_is_mended_and_sent_again()
    {
        const string tpin = "1000000006";
        // A new shop without a branch mapping makes the second sale fail.
        var shop = await new ShopsApiClient(service.Admin).CreateShopAsync(new SaveShopDto("N" + Guid.NewGuid().ToString("N")[..4], "No branch shop", "", "", true));
        await SaveAsync("Test", tpin);
        var (untaxed, taxId) = await ProductAsync(15m, null);
        var (taxed, _) = await ProductAsync(15m, "A");
        // A separate client for the admin's token, so adding the shop header does not change
        // service.Admin.
        var shopClient = service.NewClient(service.Login.Token);
        // The X-Shop-Id header puts sales from this client under the new shop.
        shopClient.DefaultRequestHeaders.Add("X-Shop-Id", shop.Id.ToString());

        var noCode = await SellAsync(service.Admin, untaxed);
        var noBranch = await SellAsync(shopClient, taxed);
        // Each case waits for Failed, not Signed.
        await SignedAsync(noCode.Id, "Failed");
        await SignedAsync(noBranch.Id, "Failed");
        // Each failure's stored error names its cause.
        Assert.Contains("No ZRA tax code", (await DocumentAsync(noCode.Id)).LastError);
        Assert.Contains("no ZRA branch id", (await DocumentAsync(noBranch.Id)).LastError);
        Assert.True((await Fiscal.GetStatusAsync()).Failed >= 2);

        // Not tried again on its own.
        FiscalWorker.Wake();
        // After a wake and one second, the failed document still shows a single attempt.
        await Task.Delay(1000);
        Assert.Equal(1, (await DocumentAsync(noCode.Id)).Attempts);

        // Both causes are mended before the manual retries.
        await Fiscal.SaveTaxCodeAsync(taxId, "A");
        await SaveAsync("Test", tpin, shops: new[] { new { ShopId = shop.Id, BranchId = "002" } });
        // Failed documents are sent again only through RetryAsync.
        await Fiscal.RetryAsync((await DocumentAsync(noCode.Id)).Id);
        await Fiscal.RetryAsync((await DocumentAsync(noBranch.Id)).Id);
        Assert.Equal($"TEST-{noCode.Number}", (await SignedAsync(noCode.Id)).ReceiptNumber);
        // The QR code now carries the shop's new branch id, 002.
        Assert.StartsWith($"TEST NOT A ZRA INVOICE|{tpin}|002|", (await SignedAsync(noBranch.Id)).QrCode);
    }

    [Fact]
    public async Task A_document_is_signed_once_only()
    {
        const string tpin = "1000000007";
        await SaveAsync("Live", tpin, service.VsdcUrl);
        var (product, _) = await ProductAsync(30m, "A", "50202300");
        var sale = await SellAsync(service.Admin, product);
        var signed = await SignedAsync(sale.Id);
        var document = await DocumentAsync(sale.Id);

        // Retrying a signed document is refused.
        var again = await Assert.ThrowsAsync<ApiRequestException>(() => Fiscal.RetryAsync(document.Id));
        Assert.Contains("Already signed", again.Message);

        // The device's answer was lost: sent again, the device knows the invoice and the same receipt comes back.
        using (var scope = service.Factory.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<DaltanoDbContext>().FiscalDocuments.Where(d => d.Id == document.Id)
                .ExecuteUpdateAsync(u => u.SetProperty(d => d.Status, FiscalStatus.Pending).SetProperty(d => d.ReceiptNumber, (string?)null));
        // The row was reset in a scope of its own; the worker then finds it Pending with no
        // receipt number and sends it again.
        FiscalWorker.Wake();
        var resent = await SignedAsync(sale.Id);
        // The device already knew the invoice, so the same receipt number comes back.
        Assert.Equal(signed.ReceiptNumber, resent.ReceiptNumber);
        await StockSentAsync();
        lock (service.Device.Gate)
        {
            // The device still holds one invoice for this TPIN, and the next check shows it was
            // asked for that invoice by a selectInvoice request.
            Assert.Single(service.Device.Device(tpin, "000").Invoices);
            Assert.Contains(service.Device.Received, r => r.Path == "/trnsSales/selectInvoice" && r.Body["tpin"]?.GetValue<string>() == tpin);
        }
    }
}
