using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalveRex.Services;

/// <summary>What the computer has set up for a staff phone sell on.</summary>
public sealed record RemoteAccessDto(bool ProgramInstalled, bool ServiceInstalled, bool Running,
    string PhoneAddress, string Message);

/// <summary>Phone apps, the one-time login code, phones and the website outbox.</summary>
public sealed class PhoneLinkApiClient(HttpClient http)
{
    /// <summary>Everything about phone sell on — installed, running, address.</summary>
    public Task<RemoteAccessDto> GetRemoteAccessAsync(CancellationToken ct = default)
        => ApiJson.GetAsync<RemoteAccessDto>(http, "phone-link/remote-access", ct);

    /// <summary>TURN ON — send the logon code and the phone address for remote access.</summary>
    public Task<RemoteAccessDto> TurnOnRemoteAccessAsync(string token, string phoneAddress,
        CancellationToken ct = default)
        => ApiJson.PutAsync<RemoteAccessDto>(http, "phone-link/remote-access",
            new { token, phoneAddress }, ct);

    /// <summary>Sets remote access up through its own route.</summary>
    public Task<RemoteAccessDto> RemoteAccessFromDaltanoAsync(CancellationToken ct = default)
        => ApiJson.PostAsync<RemoteAccessDto>(http, "phone-link/remote-access/from-daltano", new { }, ct);

    /// <summary>TURN OFF — take the program and its access out.</summary>
    public Task<RemoteAccessDto> TurnOffRemoteAccessAsync(CancellationToken ct = default)
        => ApiJson.DeleteAsync<RemoteAccessDto>(http, "phone-link/remote-access", ct);

    /// <summary>
    /// The overall phone-link state, separate from the remote-access details above.
    /// </summary>
    public Task<PhoneLinkStatusDto> GetAsync(CancellationToken ct = default)
        => ApiJson.GetAsync<PhoneLinkStatusDto>(http, "phone-link", ct);

    /// <summary>Remember one address.</summary>
    public async Task SaveAddressAsync(string address, CancellationToken ct = default)
        => await ApiJson.PutAsync<object>(http, "phone-link/address", new { phoneAddress = address }, ct);

    /// <summary>Make a one-time login code.</summary>
    public Task<PhoneLinkDto> CreateAsync(CancellationToken ct = default)
        => ApiJson.PostAsync<PhoneLinkDto>(http, "phone-link", new { }, ct);

    /// <summary>Forget a connected phone — it has to log on again.</summary>
    public async Task RemovePhoneAsync(Guid id, CancellationToken ct = default)
    {
        // The reply body is never read; only a failed status turns into an exception, so success
        // carries no data back.
        using var response = await http.DeleteAsync($"phone-link/phones/{id}", ct);
        if (!response.IsSuccessStatusCode) throw await ApiRequestException.FromResponseAsync(response, ct);
    }
}

/// <summary>Business contact, the sample-quotes button and Sell settings — all on the web server.</summary>
public sealed class SettingsApiClient(HttpClient http)
{
    /// <summary>Town + phone (and legal name).</summary>
    public Task<BusinessContactDto> GetBusinessAsync(CancellationToken ct = default)
        => ApiJson.GetAsync<BusinessContactDto>(http, "settings/business", ct);

    /// <summary>
    /// A null businessName is still sent as a property, so the server sees the name cleared or
    /// skipped depending on how it treats null.
    /// </summary>
    public Task<BusinessContactDto> SaveBusinessAsync(string phone, string town,
        string? businessName = null, CancellationToken ct = default)
        => ApiJson.PutAsync<BusinessContactDto>(http, "settings/business",
            new { phone, town, businessName }, ct);

    public Task<SampleDataDto> GetSampleDataAsync(CancellationToken ct = default)
        => ApiJson.GetAsync<SampleDataDto>(http, "sample-data", ct);
    /// <summary>
    /// Adding and removing both report the change made rather than the new state;
    /// GetSampleDataAsync reads the state.
    /// </summary>
    public Task<SampleDataChangeDto> AddSampleDataAsync(CancellationToken ct = default)
        => ApiJson.PostAsync<SampleDataChangeDto>(http, "sample-data", new { }, ct);
    public Task<SampleDataChangeDto> RemoveSampleDataAsync(CancellationToken ct = default)
        => ApiJson.DeleteAsync<SampleDataChangeDto>(http, "sample-data", ct);

    // ----- Phone-sales (the phone staff sell on the shop floor) ------------
    public Task<PhoneSalesOverviewDto> GetPhoneSalesAsync(CancellationToken ct = default)
        => ApiJson.GetAsync<PhoneSalesOverviewDto>(http, "phone-sales", ct);
    /// <summary>Make a one-time code to pair a phone with.</summary>
    public Task<PhonePairingCodeDto> CreatePhonePairingAsync(CancellationToken ct = default)
        => ApiJson.PostAsync<PhonePairingCodeDto>(http, "phone-sales/pairing", new { }, ct);
    public Task<PhoneSalesOverviewDto> SavePhoneSalesAsync(PhoneSalesSettingsDto settings, CancellationToken ct = default)
        => ApiJson.PutAsync<PhoneSalesOverviewDto>(http, "phone-sales/settings", settings, ct);
    /// <summary>
    /// Shares its route with RenameSalesPhoneAsync; only the single property in the body tells the
    /// server which change is meant.
    /// </summary>
    public Task<PhoneSalesOverviewDto> SetSalesPhoneActiveAsync(Guid id, bool isActive, CancellationToken ct = default)
        => ApiJson.PutAsync<PhoneSalesOverviewDto>(http, $"phone-sales/phones/{id}", new { isActive }, ct);
    public Task<PhoneSalesOverviewDto> RenameSalesPhoneAsync(Guid id, string name, CancellationToken ct = default)
        => ApiJson.PutAsync<PhoneSalesOverviewDto>(http, $"phone-sales/phones/{id}", new { name }, ct);
    /// <summary>
    /// Answers with the whole overview, so the caller can redraw the phone list without a second
    /// request.
    /// </summary>
    public Task<PhoneSalesOverviewDto> RemoveSalesPhoneAsync(Guid id, CancellationToken ct = default)
        => ApiJson.DeleteAsync<PhoneSalesOverviewDto>(http, $"phone-sales/phones/{id}", ct);

    public Task<SellingSettingsDto> GetSellingAsync(CancellationToken ct = default)
        => ApiJson.GetAsync<SellingSettingsDto>(http, "settings/selling", ct);

    /// <summary>
    /// Every argument defaults to null so a caller can change one option; all seven are always in
    /// the body, nulls included, and the server decides whether null means "leave as is".
    /// </summary>
    public Task<SellingSettingsDto> SaveSellingAsync(
        bool? stopSalesWhenOutOfStock = null, bool? quotationsEnabled = null,
        bool? customerCreditAllowed = null, bool? cashiersMayReturn = null,
        int? returnDays = null, string? taxStatus = null, string? barFocus = null,
        CancellationToken ct = default)
        => ApiJson.PutAsync<SellingSettingsDto>(http, "settings/selling",
            new { stopSalesWhenOutOfStock, quotationsEnabled, customerCreditAllowed,
                  cashiersMayReturn, returnDays, taxStatus, barFocus }, ct);

    /// <summary>Logo art for the till and receipts; null when the business has none.</summary>
    public async Task<byte[]?> GetLogoAsync(CancellationToken ct = default)
    {
        using var response = await http.GetAsync("settings/logo", ct);
        // A missing logo is a normal state, so 404 becomes null before the general failure check;
        // otherwise a shop with no logo would throw.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        if (!response.IsSuccessStatusCode) throw await ApiRequestException.FromResponseAsync(response, ct);
        // The body is taken as raw image bytes, not JSON, which is why this call goes straight to
        // HttpClient instead of the JSON helpers.
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    public async Task UploadLogoAsync(byte[] image, CancellationToken ct = default)
    {
        // The bytes travel as base64 text inside a JSON object marked as an image; an empty array
        // sends an empty string.
        using var response = await http.PutAsJsonAsync("settings/logo",
            new { type = "image", image = Convert.ToBase64String(image) }, ct);
        if (!response.IsSuccessStatusCode) throw await ApiRequestException.FromResponseAsync(response, ct);
    }

    /// <summary>
    /// Clears the logo on the server; afterwards GetLogoAsync returns null through its 404 branch.
    /// </summary>
    public async Task DeleteLogoAsync(CancellationToken ct = default)
    {
        using var response = await http.DeleteAsync("settings/logo", ct);
        if (!response.IsSuccessStatusCode) throw await ApiRequestException.FromResponseAsync(response, ct);
    }
}
