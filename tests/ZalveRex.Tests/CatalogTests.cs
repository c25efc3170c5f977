/*
 * Integration tests for the product catalogue, all made through the shared admin client: products,
 * categories, tax categories, product pictures and the frequent-sellers list. The static helpers
 * build a product with default values, copy a product into an update request, and sell one line
 * for cash. Other test classes use these helpers too. Every SKU, category and tax name is unique
 * to its test, so the tests can share one database.
 */
using System.Net.Http.Json;
using ZalveRex.Services;

namespace ZalveRex.Tests;

/// <summary>Products, categories, tax categories and pictures.</summary>
public class CatalogTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    /// <summary>
    /// A new API client is built on the same admin HttpClient each time this property is read.
    /// </summary>
    private ProductsApiClient Products => new(service.Admin);

    /// <summary>
    /// The product's name is "Item " followed by the SKU. The barcode is empty unless one is given.
    /// Part and pharmacy details are passed on even when they are null.
    /// </summary>
    internal static Task<ProductDto> AddProductAsync(HttpClient client, string sku, decimal price = 10m,
        string? barcode = null, Guid? categoryId = null, decimal? reorderLevel = null, bool isService = false,
        AutoPartDto? part = null, PharmacyDto? pharmacy = null) =>
        new ProductsApiClient(client).CreateProductAsync(new CreateProductDto(sku, "Item " + sku, barcode ?? "",
            price, null, reorderLevel, isService, categoryId, null, part!, pharmacy!));

    /// <summary>
    /// Copies every field, Version included, so the server checks the update against the version
    /// this product was read at.
    /// </summary>
    internal static UpdateProductDto Edit(ProductDto p, decimal? price = null, string? barcode = null) =>
        new(p.Name, barcode ?? p.Barcode, price ?? p.UnitPrice, p.MaxDiscountPercent, p.ReorderLevel, p.IsActive,
            p.IsService, p.CategoryId, p.TaxCategoryId, p.Version, p.AutoPart, p.Pharmacy);

    [Fact]
    public async Task Products_are_added_found_by_name_sku_barcode_and_category_updated_and_looked_up_by_number()
    {
        var drinks = await new CategoriesApiClient(service.Admin).CreateCategoryAsync("Soft drinks");
        var cola = await AddProductAsync(service.Admin, "COLA-1", 12.5m, "6001234500011", drinks.Id);
        Assert.Equal(drinks.Id, cola.CategoryId);
        Assert.Equal(0m, cola.OnHand);

        // One product is found by a name search typed in lower case, by its SKU, by the end of its
        // barcode, and by part of its category name.
        foreach (var search in new[] { "item cola", "COLA-1", "500011", "soft" })
            Assert.Contains((await Products.GetProductsAsync(search)), p => p.Id == cola.Id);
        // Filtering by the new category returns just this product.
        Assert.Equal([cola.Id], (await Products.GetProductsAsync(null, drinks.Id)).Select(p => p.Id));
        Assert.Empty(await Products.GetProductsAsync("no-such-thing"));

        var updated = await Products.UpdateProductAsync(cola.Id, Edit(cola, price: 13m));
        Assert.Equal(13m, updated.UnitPrice);
        // Every update gives the product a new version.
        Assert.NotEqual(cola.Version, updated.Version);

        var byNumber = await Products.GetByNumberAsync(cola.ProductNumber);
        Assert.Equal((cola.Id, 13m), (byNumber!.Id, byNumber.UnitPrice));
        // A product number that doesn't exist gives null rather than an error.
        Assert.Null(await Products.GetByNumberAsync(999_999));
    }

    [Fact]
    public async Task A_duplicate_sku_or_barcode_a_stale_version_and_a_negative_price_are_refused()
    {
        var first = await AddProductAsync(service.Admin, "DUP-1", barcode: "111222333");
        var second = await AddProductAsync(service.Admin, "DUP-2");

        await Assert.ThrowsAsync<ApiRequestException>(() => AddProductAsync(service.Admin, "DUP-1"));
        await Assert.ThrowsAsync<ApiRequestException>(() => AddProductAsync(service.Admin, "DUP-3", barcode: "111222333"));
        var clash = await Assert.ThrowsAsync<ApiRequestException>(() =>
            Products.UpdateProductAsync(second.Id, Edit(second, barcode: "111222333")));
        Assert.Contains("SKU or barcode", clash.Message);

        await Products.UpdateProductAsync(first.Id, Edit(first, price: 11m));
        // `first` still holds the version from before the update above, so this edit is stale.
        var stale = await Assert.ThrowsAsync<ApiRequestException>(() => Products.UpdateProductAsync(first.Id, Edit(first, price: 9m)));
        Assert.Contains("changed by someone else", stale.Message);

        var negative = await Assert.ThrowsAsync<ApiRequestException>(() => AddProductAsync(service.Admin, "NEG-1", -1m));
        Assert.Contains("cannot be negative", negative.Message);
        await Assert.ThrowsAsync<ApiRequestException>(() => Products.UpdateProductAsync(second.Id, Edit(second, price: -5m)));
    }

    [Fact]
    public async Task Categories_are_listed_added_renamed_and_switched_off()
    {
        var categories = new CategoriesApiClient(service.Admin);
        // Spaces at the ends are trimmed and the double space inside the name becomes one.
        var bakery = await categories.CreateCategoryAsync("  Test  bakery ");
        Assert.Equal(("Test bakery", true), (bakery.Name, bakery.IsActive));
        // A name that differs only in letter case counts as a duplicate.
        await Assert.ThrowsAsync<ApiRequestException>(() => categories.CreateCategoryAsync("TEST BAKERY"));

        var renamed = await categories.UpdateCategoryAsync(bakery.Id, new SaveCategoryDto("Test bread", false));
        Assert.Equal(("Test bread", false), (renamed.Name, renamed.IsActive));
        Assert.Contains(await categories.GetCategoriesAsync(), c => c.Id == bakery.Id && c.Name == "Test bread" && !c.IsActive);

        // A switched-off category can't be chosen for a new product.
        var inactive = await Assert.ThrowsAsync<ApiRequestException>(() => AddProductAsync(service.Admin, "BREAD-1", categoryId: bakery.Id));
        Assert.Contains("inactive", inactive.Message);
    }

    [Fact]
    public async Task Tax_categories_are_listed_added_and_updated()
    {
        var taxes = new TaxCategoriesApiClient(service.Admin);
        var vat = await taxes.CreateAsync(new SaveTaxCategoryDto("Test VAT", 16m, true));
        Assert.Equal((16m, true), (vat!.RatePercent, vat.IsActive));

        var changed = await taxes.UpdateAsync(vat.Id, new SaveTaxCategoryDto("Test VAT", 15.5m, false));
        Assert.Equal((15.5m, false), (changed!.RatePercent, changed.IsActive));
        Assert.Contains((await taxes.GetAsync())!, t => t.Id == vat.Id && t.RatePercent == 15.5m);

        // A rate of 101 percent is refused.
        await Assert.ThrowsAsync<ApiRequestException>(() => taxes.CreateAsync(new SaveTaxCategoryDto("Too much", 101m, true)));
    }

    [Fact]
    public async Task A_picture_is_uploaded_served_with_its_thumbnail_and_removed_and_frequent_sellers_are_ranked()
    {
        var images = new ProductImagesApiClient(service.Admin);
        var product = await AddProductAsync(service.Admin, "PIC-1");
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 9];

        // The upload takes the full picture and the thumbnail as separate byte arrays.
        var version = await images.UploadAsync(product.Id, png, jpeg);
        Assert.Equal(product.Id, version.ProductId);
        // Both picture and thumbnail come back byte for byte as they were sent.
        Assert.Equal(png, await images.GetImageAsync(product.Id));
        Assert.Equal(jpeg, await images.GetThumbnailAsync(product.Id));
        Assert.Equal(version.Version, (await Products.GetByNumberAsync(product.ProductNumber))!.ImageVersion);
        // The same thumbnail with four other bytes as the picture is refused.
        await Assert.ThrowsAsync<ApiRequestException>(() => images.UploadAsync(product.Id, [1, 2, 3, 4], jpeg));

        await images.DeleteAsync(product.Id);
        // After the delete, both reads give null rather than an error.
        Assert.Null(await images.GetImageAsync(product.Id));
        Assert.Null(await images.GetThumbnailAsync(product.Id));

        // Sold twice against once: the picture product leads the frequent list.
        var other = await AddProductAsync(service.Admin, "PIC-2", isService: true);
        var third = await AddProductAsync(service.Admin, "PIC-3", isService: true);
        // Two sales of `other` and one of `third`; PIC-1 itself is never sold.
        foreach (var id in new[] { other.Id, other.Id, third.Id })
            await SellAsync(service.Admin, id, 10m);
        var frequent = await images.GetFrequentAsync(2);
        // The list is ordered by how many times each product was sold.
        Assert.Equal([other.Id, third.Id], frequent.Select(p => p.Id));
    }

    /// <summary>One line, paid in cash, the way the till sells.</summary>
    internal static Task<SaleDto> SellAsync(HttpClient client, Guid productId, decimal amount, decimal quantity = 1m) =>
        new SalesApiClient(client).CreateSaleAsync(new CreateSaleDto(null, null,
            [new SaleLineDto(productId, quantity, 0m)], [new PaymentDto("Cash", amount, null)], null));
}
