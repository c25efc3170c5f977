
/*
 * Wraps an injected HttpClient for the pharmacy endpoints: batch listing, write-off, opening
 * batches, prescription checks and loose-unit settings for a pack. Every call goes through
 * ApiJson, which sends the request and returns the reply as the requested type.
 */
namespace ZalveRex.Services;

/// <summary>HTTP client for the pharmacy-specific endpoints.</summary>
public sealed class PharmacyApiClient
{
    private readonly HttpClient _http;
    public PharmacyApiClient(HttpClient http) { _http = http; }

    /// <summary>
    /// Both filters are nullable, so ?.ToString() passes null to ApiJson.Url when a filter is not
    /// given.
    /// </summary>
    public Task<List<BatchDto>> GetBatchesAsync(int? days, Guid? productId = null, CancellationToken ct = default)
        => ApiJson.GetAsync<List<BatchDto>>(_http,
            ApiJson.Url("pharmacy/batches", ("days", days?.ToString()), ("productId", productId?.ToString())), ct);

    /// <summary>
    /// The batch is named only in the path, so the body is an empty object.
    /// </summary>
    public Task<WriteOffDto> WriteOffAsync(Guid batchId, CancellationToken ct = default)
        => ApiJson.PostAsync<WriteOffDto>(_http, $"pharmacy/batches/{batchId}/write-off", new { }, ct);

    /// <summary>
    /// The reply is typed as object, so callers get no structured result.
    /// </summary>
    public Task<object?> AddOpeningBatchAsync(Guid productId, string batchNumber, DateOnly expiryDate, decimal quantity, CancellationToken ct = default)
        => ApiJson.PostAsync<object>(_http, "pharmacy/batches", new
        {
            productId, batchNumber, expiryDate, quantity
        }, ct);

    public Task<List<string>> PrescriptionOnlyAsync(IReadOnlyList<Guid> productIds, CancellationToken ct = default)
        => ApiJson.PostAsync<List<string>>(_http, "pharmacy/prescription-only", new { productIds }, ct);

    public Task<List<LooseUnitDto>> GetLooseAsync(Guid packId, CancellationToken ct = default)
        => ApiJson.GetAsync<List<LooseUnitDto>>(_http, $"pharmacy/loose/{packId}", ct);

    /// <summary>
    /// Uses the same pack path as GetLooseAsync, but sends a PUT with the unit settings in the
    /// body.
    /// </summary>
    public Task<object?> SaveLooseAsync(Guid packId, string? unitName, decimal unitsPerPack, decimal price, CancellationToken ct = default)
        => ApiJson.PutAsync<object>(_http, $"pharmacy/loose/{packId}",
            new { unitName, unitsPerPack, price }, ct);
}
