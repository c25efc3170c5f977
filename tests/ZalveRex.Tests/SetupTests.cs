/*
 * Checks what first-time setup leaves behind and the settings endpoints that change it afterwards.
 * All tests run against one service from ServiceFixture whose setup already ran as a Supermarket.
 * Because the class shares that database, state carries from test to test: the shop test counts on
 * being the only one adding shops, and the tax tests expect VAT exactly once, whichever test made
 * it. Each test talks through the desktop API clients, using an anonymous client from NewClient
 * where no sign-in should be needed.
 */
using System.Net;
using ZalveRex.Contracts;
using ZalveRex.Net;
using ZalveRex.Services;

namespace ZalveRex.Tests;

/// <summary>First-time setup, business settings, shops, common categories and taxes, sample products.</summary>
public class SetupTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    [Fact]
    public async Task Setup_records_the_business_with_its_starter_categories_job_titles_and_local_trial()
    {
        // The setup reply itself: the tax status starts as NotSet and quotations start on.
        Assert.Equal(("Lusaka", "NotSet", true), (service.Setup.Town, service.Setup.TaxStatus, service.Setup.QuotationsEnabled));
        // The status is read without a token.
        var status = await new SetupApiClient(service.NewClient()).GetStatusAsync();
        Assert.Equal((true, "Test Shop", "Supermarket", "ZMW"), (status.IsConfigured, status.BusinessName, status.BusinessType, status.CurrencyCode));

        var categories = (await new CategoriesApiClient(service.Admin).GetCategoriesAsync()).Select(c => c.Name).ToList();
        Assert.Contains("Groceries", categories);
        Assert.Contains("Stationery", categories);
        var titles = (await new PositionsApiClient(service.Admin).GetPositionsAsync()).Select(p => p.Name);
        // The exact order is checked, not just membership.
        Assert.Equal(["Cashier", "Worker", "Manager"], titles);

        // The trial the service asked the hub for in the background is refused; its own trial stands.
        var licence = await LicenceTests.WaitForCheckAsync(service.Admin);
        // 30 days are left on the local trial, with the hub's refusal kept as the last check
        // error.
        Assert.Equal(("Trial", "Trial", 30), (licence.State, licence.Kind, licence.DaysLeft));
        Assert.Contains("gives no trial licences", licence.LastCheckError);
    }

    [Fact]
    public async Task Setup_is_refused_twice_and_reports_every_bad_field_at_once()
    {
        var setup = new SetupApiClient(service.NewClient());
        // Setup already ran in the fixture, so a second attempt is refused.
        var again = await Assert.ThrowsAsync<ApiRequestException>(() =>
            setup.CompleteSetupAsync(new CompleteSetupDto("Other", "BarRestaurant", "0977123456", "Ndola", [])));
        Assert.Contains("already been completed", again.Message);

        // A blank name and a business type outside the allowed list come back in one reply of
        // three errors, one of which lists the allowed types.
        var bad = await Assert.ThrowsAsync<ApiRequestException>(() =>
            setup.CompleteSetupAsync(new CompleteSetupDto(" ", "Restaurant", "0977123456", "Ndola", [], "Sometimes")));
        Assert.Equal(3, bad.Errors.Count);
        Assert.Contains(bad.Errors, e => e.Contains("AutoShop, Supermarket, BarRestaurant, Pharmacy"));
    }

    [Fact]
    public async Task Business_contact_selling_rules_tax_status_and_logo_are_saved()
    {
        var settings = new SettingsApiClient(service.Admin);
        // Only the phone and town are sent; the business name stays as set up.
        var contact = await settings.SaveBusinessAsync("0966000111", "Kitwe");
        Assert.Equal(("Test Shop", "Kitwe"), (contact.BusinessName, contact.Town));
        Assert.Equal("0966000111", (await settings.GetBusinessAsync()).Phone);

        // Registering for VAT moves the products on an old "Turnover tax" category to VAT and switches that off.
        var taxes = new TaxCategoriesApiClient(service.Admin);
        // A 5% tax that products sit on before the switch to VAT.
        var turnover = await taxes.CreateAsync(new SaveTaxCategoryDto("Turnover tax", 5m, true));
        var products = new ProductsApiClient(service.Admin);
        await products.CreateProductAsync(new CreateProductDto("TT-1", "Old tax item", "", 10m, null, null, false, null, turnover!.Id, null!));
        // Switching the tax status to Vat makes the service move those products onto VAT at 16%
        // and report the move in the message.
        var selling = await settings.SaveSellingAsync(quotationsEnabled: false, returnDays: 7, taxStatus: "Vat");
        Assert.Equal((false, 7, "Vat"), (selling.QuotationsEnabled, selling.ReturnDays, selling.TaxStatus));
        Assert.StartsWith("VAT registered", selling.Message);
        Assert.EndsWith("1 products on \"Turnover tax\" were moved to VAT 16%.", selling.Message);
        Assert.True((await settings.GetSellingAsync()).CustomerCreditAllowed);
        var vat = (await taxes.GetAsync())!.Single(t => t.Name == "VAT");
        Assert.Equal(16m, vat.RatePercent);
        Assert.Equal(vat.Id, (await products.GetProductsAsync("TT-1")).Single().TaxCategoryId);
        // The old category is switched off, not deleted.
        Assert.False((await taxes.GetAsync())!.Single(t => t.Id == turnover.Id).IsActive);

        // A bar focus belongs to bars only, and days for returns stay within their range.
        await Assert.ThrowsAsync<ApiRequestException>(() => settings.SaveSellingAsync(barFocus: "Food"));
        await Assert.ThrowsAsync<ApiRequestException>(() => settings.SaveSellingAsync(returnDays: 4000));

        // An accepted logo is read back byte for byte by a client with no token; five arbitrary
        // bytes are refused as not an image.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        await settings.UploadLogoAsync(png);
        Assert.Equal(png, await new SettingsApiClient(service.NewClient()).GetLogoAsync());
        var notImage = await Assert.ThrowsAsync<ApiRequestException>(() => settings.UploadLogoAsync([1, 2, 3, 4, 5]));
        Assert.Contains("PNG or JPEG", notImage.Message);
        // After deletion the logo reads back as null.
        await settings.DeleteLogoAsync();
        Assert.Null(await settings.GetLogoAsync());
    }

    [Fact]
    public async Task Shops_are_added_and_updated_within_the_licence_shop_count()
    {
        var shops = new ShopsApiClient(service.Admin);
        // The code is trimmed and upper-cased: " mns " becomes MNS.
        var mansa = await shops.CreateShopAsync(new SaveShopDto(" mns ", "Mansa", "", "", true));
        await shops.CreateShopAsync(new SaveShopDto("NDL", "Ndola", "Plot 4", "0977000000", true));
        Assert.Equal("MNS", mansa.Code);

        // The trial allows three shops, the main shop included.
        var full = await Assert.ThrowsAsync<ApiRequestException>(() => shops.CreateShopAsync(new SaveShopDto("KTW", "Kitwe", "", "", true)));
        Assert.Contains("allows 3 shops", full.Message);
        // Codes must differ between shops, so giving Mansa the code NDL is refused.
        var duplicate = await Assert.ThrowsAsync<ApiRequestException>(() => shops.UpdateShopAsync(mansa.Id, new SaveShopDto("NDL", "Mansa", "", "", true)));
        Assert.Contains("already uses the code NDL", duplicate.Message);

        // An archived shop stops counting, so another fits; it can't come back while the count is full.
        await shops.UpdateShopAsync(mansa.Id, new SaveShopDto("MNS", "Mansa town", "", "", false));
        await shops.CreateShopAsync(new SaveShopDto("KTW", "Kitwe", "", "", true));
        await Assert.ThrowsAsync<ApiRequestException>(() => shops.UpdateShopAsync(mansa.Id, new SaveShopDto("MNS", "Mansa town", "", "", true)));
        // The archived shop is listed after the two active ones.
        Assert.Equal(["Kitwe", "Ndola", "Mansa town"], (await shops.GetShopsAsync()).Select(s => s.Name));

        // The till's shop session takes the licence's count and sends the chosen shop with each call.
        var http = service.NewClient(service.Login.Token);
        var profile = new BusinessProfile("Test Shop", "Supermarket");
        // The profile takes the shop count from the licence before the session loads the shop
        // list.
        profile.ApplyLicence(await new LicenceApiClient(http).GetAsync());
        var session = new ShopSession(http, new ShopsApiClient(http), profile);
        await session.LoadAsync();
        session.Use(session.Shops.First(s => s.Code == "NDL"));
        Assert.True(session.IsMultiShop);
        // The inventory call succeeds with NDL chosen on this client.
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("inventory")).StatusCode);
    }

    [Fact]
    public async Task Common_categories_and_taxes_are_added_once()
    {
        // Setup already made the starter categories.
        Assert.Equal(0, (await new CategoriesApiClient(service.Admin).AddCommonAsync()).Added);

        var taxes = new TaxCategoriesApiClient(service.Admin);
        // The first call's result isn't checked, since another test in the class may already have
        // added some of these taxes.
        await taxes.AddCommonAsync();
        var again = await taxes.AddCommonAsync();
        Assert.Equal((0, "The common taxes are already there."), (again!.Added, again.Message));
        var names = (await taxes.GetAsync())!.Select(t => t.Name).ToList();
        // Each common tax exists exactly once, even after two calls and any VAT made by the tax
        // status switch.
        Assert.All(new[] { "VAT", "Zero-rated", "Exempt" }, n => Assert.Single(names, n));
    }

    [Fact]
    public async Task Sample_products_are_loaded_listed_and_removed()
    {
        var settings = new SettingsApiClient(service.Admin);
        // More than five products are loaded for a Supermarket; loading again adds none.
        var added = await settings.AddSampleDataAsync();
        Assert.True(added.Added > 5);
        Assert.Equal(0, (await settings.AddSampleDataAsync()).Added);
        var listed = await settings.GetSampleDataAsync();
        Assert.Equal((added.Added, 0, "Supermarket"), (listed.Products, listed.Hidden, listed.BusinessType));
        // One sample SKU, SMP-SUP-01, is found through the product search.
        Assert.Single(await new ProductsApiClient(service.Admin).GetProductsAsync("SMP-SUP-01"));

        // Removal deletes exactly as many products as were loaded, leaving the sample count at
        // zero.
        var removed = await settings.RemoveSampleDataAsync();
        Assert.Equal(added.Added, removed.Deleted);
        Assert.Equal(0, (await settings.GetSampleDataAsync()).Products);
    }
}
