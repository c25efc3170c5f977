/*
 * Wraps HTTP calls for shop stock, the customer vehicle register and job cards. Each method builds
 * a relative path and hands it, with the shared HttpClient, to ApiJson's GET, POST or PUT helpers.
 * The caller-supplied HttpClient is the only state. FindCarAsync builds on SearchCarsAsync, using
 * Normalize on both the input and each result to pick an exact plate match.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace ZalveRex.Services;

/// <summary>Autoshop endpoints: stock per shop, the vehicle register, and job cards.</summary>
public sealed class AutoShopApiClient
{
    private readonly HttpClient _http;
    public AutoShopApiClient(HttpClient http) { _http = http; }

    public Task<List<ShopStockDto>> GetStockByShopAsync(Guid productId, CancellationToken ct = default)
        => ApiJson.GetAsync<List<ShopStockDto>>(_http, $"products/{productId}/stock", ct);

    /// <summary>Register cars that match the search text.</summary>
    public Task<List<CustomerVehicleDto>> SearchCarsAsync(string search, CancellationToken ct = default)
        => ApiJson.GetAsync<List<CustomerVehicleDto>>(_http, ApiJson.Url("vehicles/plates", ("search", search)), ct);

    /// <summary>The register entry for one exact plate, or <c>null</c> if it isn't registered.</summary>
    public async Task<CustomerVehicleDto?> FindCarAsync(string plate, CancellationToken ct = default)
    {
        var key = Normalize(plate);
        // Keys shorter than two characters return null without a request; for example " -"
        // normalizes to "" and "A-1" to "A1", which is searched.
        if (key.Length < 2) return null;
        var matches = await SearchCarsAsync(key, ct);
        // The search can return near matches, so only a result whose normalized plate equals the
        // key is kept; "ab 12" finds a stored "AB-12".
        return matches.FirstOrDefault(c => Normalize(c.Plate) == key);
    }

    /// <summary>
    /// Unlike FindCarAsync, the plate is only trimmed and URL-escaped here, not normalized, before
    /// going into the path.
    /// </summary>
    public Task<CustomerVehicleDto> SaveCarAsync(string plate, SaveCustomerVehicleDto car, CancellationToken ct = default)
        => ApiJson.PutAsync<CustomerVehicleDto>(_http, "vehicles/plates/" + Uri.EscapeDataString(plate.Trim()), car, ct);

    /// <summary>
    /// The open parameter gets null when openOnly is true and "false" otherwise; search may also be
    /// null.
    /// </summary>
    public Task<List<JobCardSummaryDto>> GetJobCardsAsync(string? search, bool openOnly, CancellationToken ct = default)
        => ApiJson.GetAsync<List<JobCardSummaryDto>>(_http, ApiJson.Url("job-cards", ("search", search),
            ("open", openOnly ? null : "false")), ct);

    public Task<JobCardDto> GetJobCardAsync(Guid id, CancellationToken ct = default)
        => ApiJson.GetAsync<JobCardDto>(_http, $"job-cards/{id}", ct);

    public Task<JobCardDto> CreateJobCardAsync(SaveJobCardDto job, CancellationToken ct = default)
        => ApiJson.PostAsync<JobCardDto>(_http, "job-cards", job, ct);

    public Task<JobCardDto> UpdateJobCardAsync(Guid id, SaveJobCardDto job, CancellationToken ct = default)
        => ApiJson.PutAsync<JobCardDto>(_http, $"job-cards/{id}", job, ct);

    /// <summary>
    /// The anonymous object is sent as the JSON body, holding just the status field.
    /// </summary>
    public Task<JobCardDto> SetJobStatusAsync(Guid id, string status, CancellationToken ct = default)
        => ApiJson.PostAsync<JobCardDto>(_http, $"job-cards/{id}/status", new { status }, ct);

    /// <summary>
    /// Method and reference may be null and are sent alongside the amount in one JSON body.
    /// </summary>
    public Task<JobCardDto> SetJobDepositAsync(Guid id, string? method, decimal amount, string? reference, CancellationToken ct = default)
        => ApiJson.PostAsync<JobCardDto>(_http, $"job-cards/{id}/deposit", new { method, amount, reference }, ct);

    /// <summary>Normalise a plate for comparison — uppercase, letters/digits only.</summary>
    public static string Normalize(string? plate)
        => new((plate ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
