/*
 * Wraps the mobile-money HTTP endpoints. Every method passes the injected HttpClient, a relative
 * path, an optional body and the cancellation token to ApiJson, then returns its typed result
 * without further handling.
 */
using System.Net.Http;

namespace ZalveRex.Services;

public sealed class MobileMoneyApiClient(HttpClient http)
{
    public Task<MobileMoneyAvailabilityDto> GetAvailabilityAsync(CancellationToken ct = default)
        => ApiJson.GetAsync<MobileMoneyAvailabilityDto>(http, "mobile-money/available", ct);

    /// <summary>
    /// The phone number and amount travel as an anonymous object. GetAsync and CancelAsync instead
    /// put the request id in the path.
    /// </summary>
    public Task<MobileMoneyRequestDto> StartAsync(string phone, decimal amount, CancellationToken ct = default)
        => ApiJson.PostAsync<MobileMoneyRequestDto>(http, "mobile-money/requests",
            new { Phone = phone, Amount = amount }, ct);

    public Task<MobileMoneyRequestDto> GetAsync(Guid id, CancellationToken ct = default)
        => ApiJson.GetAsync<MobileMoneyRequestDto>(http, $"mobile-money/requests/{id}", ct);

    /// <summary>
    /// An empty object is posted as the body, so the id in the path alone selects the request.
    /// </summary>
    public Task<MobileMoneyRequestDto> CancelAsync(Guid id, CancellationToken ct = default)
        => ApiJson.PostAsync<MobileMoneyRequestDto>(http, $"mobile-money/requests/{id}/cancel",
            new { }, ct);

    public Task<MobileMoneySettingsDto> GetSettingsAsync(CancellationToken ct = default)
        => ApiJson.GetAsync<MobileMoneySettingsDto>(http, "mobile-money/settings", ct);

    /// <summary>
    /// Email and secretKey may be null and are placed in the PUT body exactly as given.
    /// </summary>
    public Task<MobileMoneySettingsDto> SaveSettingsAsync(string provider, bool enabled,
        string? email, string? secretKey, bool testMode, CancellationToken ct = default)
        => ApiJson.PutAsync<MobileMoneySettingsDto>(http, "mobile-money/settings",
            new { Enabled = enabled, Provider = provider, Email = email, SecretKey = secretKey, TestMode = testMode }, ct);
}
