using System.Net;
using ZalveRex.Services;

namespace ZalveRex.Tests;

public class AutoShopService : ServiceFixture
{
    protected override string BusinessType => "AutoShop";
}

/// <summary>Auto parts, job cards invoiced through a sale, and the car register.</summary>
public class JobCardTests(AutoShopService service) : IClassFixture<AutoShopService>
{
    private AutoShopApiClient Shop => new(service.Admin);

    private Task<ProductDto> AddPartAsync(string sku, decimal price, params FitmentDto[] fits) =>
        CatalogTests.AddProductAsync(service.Admin, sku, price, part: new AutoPartDto("PN-" + sku, "OEM-" + sku, "Bosch", fits));

    [Fact]
    public async Task A_part_keeps_its_numbers_and_fitted_vehicles_and_is_found_by_them()
    {
        var pads = await AddPartAsync("PADS-1", 100m, new FitmentDto("Toyota", "Corolla", null), new FitmentDto("toyota ", "Corolla", null));
        Assert.Equal(("PN-PADS-1", "Bosch"), (pads.AutoPart.PartNumber, pads.AutoPart.Brand));
        Assert.Equal("Toyota Corolla", Assert.Single(pads.AutoPart.Fitments).DisplayText);

        var products = new ProductsApiClient(service.Admin);
        foreach (var search in new[] { "OEM-PADS", "corolla", "bosch" })
            Assert.Contains(await products.GetProductsAsync(search), p => p.Id == pads.Id);
        Assert.Contains(await new VehiclesApiClient(service.Admin).GetMakesAsync(), m => m.Name == "Toyota" && m.Models.Contains("Corolla"));

        var edited = await products.UpdateProductAsync(pads.Id, CatalogTests.Edit(pads) with
        {
            AutoPart = pads.AutoPart with { Fitments = [new FitmentDto("Nissan", "March", "1.3")] },
        });
        Assert.Equal("Nissan March (1.3)", Assert.Single(edited.AutoPart.Fitments).DisplayText);
        Assert.Equal("Universal", (await AddPartAsync("OIL-1", 50m)).AutoPart.FitsSummary);
    }

    [Fact]
    public async Task A_job_card_is_opened_found_updated_given_a_deposit_and_invoiced_through_a_sale()
    {
        var filter = await AddPartAsync("FILTER-1", 100m);
        await new InventoryApiClient(service.Admin).RecordMovementAsync(filter.Id, "GoodsReceived", 5m, null);
        var labour = await CatalogTests.AddProductAsync(service.Admin, "LAB-HR", 80m, isService: true);

        var job = await Shop.CreateJobCardAsync(new SaveJobCardDto(null, "Mwila Motors", "0977000111", "abc 123", "Mazda", "Demio", 2015, 120000, null,
            [new JobLineRequestDto("Part", filter.Id, "", "", 1m, null)]));
        Assert.Equal(("Draft", 100m), (job.Status, job.Total));
        foreach (var search in new[] { $"#{job.Number}", "mwila", "ABC123", "mazda", "demio" })
            Assert.Contains(await Shop.GetJobCardsAsync(search, true), j => j.Id == job.Id);
        Assert.Equal("Mazda Demio 2015", (await Shop.FindCarAsync("ABC-123"))!.CarText);

        job = await Shop.UpdateJobCardAsync(job.Id, new SaveJobCardDto(null, "Mwila Motors", null, "ABC 123", "Mazda", "Demio", 2015, 120500, "service",
            [new JobLineRequestDto("Part", filter.Id, "", "", 2m, null), new JobLineRequestDto("Labour", labour.Id, "Fitting", "Bupe", 1.5m, 90m)]));
        Assert.Equal((200m, 135m, 335m), (job.PartsTotal, job.LabourTotal, job.Total));
        Assert.Equal(5m, job.Lines[0].OnHand);
        Assert.Equal("Sent", (await Shop.SetJobStatusAsync(job.Id, "Sent")).Status);
        job = await Shop.SetJobDepositAsync(job.Id, "Cash", 50m, "R-1");
        Assert.True(job.DepositOpen);

        var sale = await new SalesApiClient(service.Admin).CreateSaleAsync(new CreateSaleDto(null, null,
            job.Lines.Select(l => new SaleLineDto(l.ProductId, l.Quantity, 0m, JobCardLineId: l.Id)).ToList(),
            [new PaymentDto("Cash", 50m, null, BookingDeposit: true), new PaymentDto("Cash", 285m, null)], null, JobCardId: job.Id));
        Assert.Equal((335m, 0m), (sale.Total, sale.Balance));

        var invoiced = await Shop.GetJobCardAsync(job.Id);
        Assert.Equal(("Invoiced", sale.Id, sale.Number), (invoiced.Status, invoiced.SaleId, invoiced.SaleNumber));
        Assert.DoesNotContain(await Shop.GetJobCardsAsync(null, true), j => j.Id == job.Id);
        Assert.Contains(await Shop.GetJobCardsAsync(null, false), j => j.Id == job.Id);
        Assert.Equal(3m, Assert.Single(await new InventoryApiClient(service.Admin).GetInventoryAsync("FILTER-1")).OnHand);
        await Assert.ThrowsAsync<ApiRequestException>(() => Shop.SetJobStatusAsync(job.Id, "Cancelled"));
    }

    [Fact]
    public async Task A_job_card_reaches_Invoiced_only_through_a_sale_and_labour_must_be_a_service()
    {
        var bolt = await AddPartAsync("BOLT-1", 5m);
        var notLabour = await Assert.ThrowsAsync<ApiRequestException>(() => Shop.CreateJobCardAsync(new SaveJobCardDto(null, "Ann", null, null, null, null, null, null, null,
            [new JobLineRequestDto("Labour", bolt.Id, "", "", 1m, null)])));
        Assert.Contains("service product", notLabour.Message);

        var job = await Shop.CreateJobCardAsync(new SaveJobCardDto(null, "Ann", null, null, null, null, null, null, null,
            [new JobLineRequestDto("Part", bolt.Id, "", "", 1m, null)]));
        var invoiced = await Assert.ThrowsAsync<ApiRequestException>(() => Shop.SetJobStatusAsync(job.Id, "Invoiced"));
        Assert.Contains("Invoice it at the till", invoiced.Message);
        Assert.Equal("Draft", (await Shop.GetJobCardAsync(job.Id)).Status);

        // The car register by plate, and pharmacy routes stay closed in an auto shop.
        var car = await Shop.SaveCarAsync(" kb 77 ", new SaveCustomerVehicleDto("Honda", "Fit", 2012, null, "blue"));
        Assert.Equal(("Honda Fit 2012", "blue"), (car.CarText, car.Note));
        Assert.Equal(HttpStatusCode.NotFound, (await service.Admin.GetAsync("pharmacy/batches")).StatusCode);
    }
}
