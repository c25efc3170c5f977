using System.Net;
using System.Net.Http.Json;
using ZalveRex.Services;

namespace ZalveRex.Tests;

/// <summary>Sales phones, from the owner's settings to a phone's sale.</summary>
public class PhoneSalesTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    /// <summary>
    /// These records read only the fields the test checks from the phone endpoints' JSON.
    /// </summary>
    private sealed record Paired(Guid PhoneId, string Key, int Number, string Name);
    private sealed record Rules(bool Enabled, bool PhoneActive, string ShopName, bool ShowsTax);
    private sealed record SignedIn(Guid UserId, string Username);

    private SettingsApiClient Settings => new(service.Admin);

    [Fact]
    public async Task A_phone_pairs_signs_in_and_sells_and_the_owner_checks_its_flagged_sale()
    {
        // A window from 00:00 to 23:59 lets the test run at any hour.
        var overview = await Settings.SavePhoneSalesAsync(new PhoneSalesSettingsDto(true, "00:00", "23:59", 300, 24));
        Assert.True(overview.Settings.Enabled);
        var code = await Settings.CreatePhonePairingAsync();

        var phone = service.NewClient();
        // The code is sent in lower case and still pairs. This request carries a location.
        var pairing = await phone.PostAsJsonAsync("phone-sales/pair", new { code = code.Code.ToLowerInvariant(), name = "Floor phone", latitude = -15.4, longitude = 28.3, deviceId = "dev-1" });
        var paired = (await pairing.Content.ReadFromJsonAsync<Paired>())!;
        // This key identifies the paired phone on every later request, until the phone is removed.
        phone.DefaultRequestHeaders.Add("X-Phone-Key", paired.Key);
        var rules = (await phone.GetFromJsonAsync<Rules>("phone-sales/rules"))!;
        // A business that hasn't chosen its tax status charges tax, as the tills do.
        Assert.True(rules.Enabled && rules.ShowsTax);
        // A code is used once.
        Assert.Equal(HttpStatusCode.BadRequest, (await service.NewClient().PostAsJsonAsync("phone-sales/pair", new { code = code.Code, name = "x", latitude = -15.4, longitude = 28.3 })).StatusCode);

        // The seller holds only Sell, with the fixed password that StaffAsync gives.
        await StaffAsync("phone1", Perms.Sell);
        var signIn = await phone.PostAsJsonAsync("phone-sales/sign-in", new { username = "phone1", password = "pass-word-1" });
        // Each sale is credited to the user named in this header.
        phone.DefaultRequestHeaders.Add("X-Phone-User", (await signIn.Content.ReadFromJsonAsync<SignedIn>())!.UserId.ToString());

        // The phone sells at the price it was shown, with no location: the sale is flagged.
        var product = await Shop.ProductAsync(service.Admin, 15m, 5);
        Assert.Contains(await new ProductsApiClient(phone).GetProductsAsync(product.Sku), p => p.Id == product.Id);
        // The unit price of 14 is under the product's 15, which raises a flag. The fixed
        // clientSaleId ties a repost to the same sale.
        var sale = new { lines = new[] { new { productId = product.Id, quantity = 2, discount = 0, unitPrice = 14m } },
            payments = new[] { Shop.Cash(28m) }, clientSaleId = Guid.NewGuid(), phoneReceipt = "P1-0001" };
        var sold = await ReadAsync<SaleDto>(await phone.PostAsJsonAsync("sales", sale));
        Assert.Equal((28m, "phone1"), (sold.Total, sold.ServedBy));
        // Posting the same body again returns the first sale instead of making a second.
        Assert.Equal(sold.Id, (await ReadAsync<SaleDto>(await phone.PostAsJsonAsync("sales", sale))).Id);
        // A phone may do nothing else.
        Assert.Equal(HttpStatusCode.Unauthorized, (await phone.GetAsync("sales")).StatusCode);

        overview = await Settings.GetPhoneSalesAsync();
        Assert.True(overview.SalesToday >= 1);
        var toCheck = Assert.Single(overview.ToCheck, s => s.Id == sold.Id);
        Assert.Equal(("P1-0001", "Floor phone", "phone1"), (toCheck.PhoneReceipt, toCheck.PhoneName, toCheck.ServedBy));
        Assert.Contains("no location", toCheck.Flags);
        Assert.Contains("K 15.00", toCheck.Flags);
        // A sale marked as checked leaves the list.
        Assert.True((await service.Admin.PostAsync($"phone-sales/checked/{sold.Id}", null)).IsSuccessStatusCode);
        Assert.DoesNotContain((await Settings.GetPhoneSalesAsync()).ToCheck, s => s.Id == sold.Id);

        // Renamed, switched off (a seller may no longer sign in), removed (the key stops working).
        Assert.Equal("Till side", (await Settings.RenameSalesPhoneAsync(paired.PhoneId, "Till side")).Phones.Single(p => p.Id == paired.PhoneId).Name);
        // A phone that is switched off still reads its rules, but they report it as disabled.
        Assert.False((await Settings.SetSalesPhoneActiveAsync(paired.PhoneId, false)).Phones.Single(p => p.Id == paired.PhoneId).IsActive);
        Assert.False((await phone.GetFromJsonAsync<Rules>("phone-sales/rules"))!.Enabled);
        Assert.Equal(HttpStatusCode.Forbidden, (await phone.PostAsJsonAsync("phone-sales/sign-in", new { username = "phone1", password = "pass-word-1" })).StatusCode);
        Assert.DoesNotContain((await Settings.RemoveSalesPhoneAsync(paired.PhoneId)).Phones, p => p.Id == paired.PhoneId);
        // Once the phone is removed, its key is no longer accepted anywhere.
        Assert.Equal(HttpStatusCode.Unauthorized, (await phone.GetAsync("phone-sales/rules")).StatusCode);
    }

    /// <summary>
    /// On failure, the response body becomes the assertion message.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>
    /// Adds a Cashier user in a new position holding the given permissions, with the password that
    /// the sign-in above uses.
    /// </summary>
    private async Task StaffAsync(string username, params string[] permissions)
    {
        var position = await new PositionsApiClient(service.Admin).CreateAsync("Pos " + username, [.. permissions]);
        await new UsersApiClient(service.Admin).CreateUserAsync(new SaveUserDto(
            username, username, "Cashier", true, [], "pass-word-1", position.Id));
    }
}
