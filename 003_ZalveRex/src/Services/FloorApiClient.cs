/*
 * Wraps the HTTP calls for floor reports: listing them, approving or rejecting one, fetching a
 * loss summary for a date range, and downloading a report's photo. The photo call reads raw bytes
 * itself, while the others go through the ApiJson helpers. The caller supplies the HttpClient,
 * which needs a base address for these relative paths to resolve.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ZalveRex.Services;

public sealed record LossPersonDto(string Name, int Count, decimal Value);
public sealed record LossMonthDto(string Month, decimal Loss, decimal Recovered);

/// <summary>
/// The JSON fields loss, recovered and byReason bind to the differently named Lost, Found and
/// ByKind.
/// </summary>
public sealed record LossesDto(
    DateTimeOffset From, DateTimeOffset To, [property: JsonPropertyName("loss")] decimal Lost, [property: JsonPropertyName("recovered")] decimal Found,
    [property: JsonPropertyName("byReason")] List<LossKindDto> ByKind, List<LossProductDto> ByProduct,
    List<LossPersonDto> ByPerson, List<LossMonthDto> ByMonth);

public sealed class FloorApiClient
{
    private readonly HttpClient http;
    public FloorApiClient(HttpClient http) => this.http = http;

    public Task<List<FloorReportDto>> GetReportsAsync(string? status, string? kind, int days,
        CancellationToken ct = default) =>
        ApiJson.GetAsync<List<FloorReportDto>>(http,
            ApiJson.Url("floor/reports", ("status", status), ("kind", kind), ("days", days.ToString())), ct);

    public Task<FloorReportDto> ApproveAsync(Guid id, string? note, decimal? quantity, CancellationToken ct = default) =>
        ApiJson.PostAsync<FloorReportDto>(http, $"floor/reports/{id}/approve",
            new { note, quantity }, ct);

    public Task<FloorReportDto> RejectAsync(Guid id, string? note, CancellationToken ct = default) =>
        ApiJson.PostAsync<FloorReportDto>(http, $"floor/reports/{id}/reject", new { note }, ct);

    public Task<LossesDto> GetLossesAsync(DateTimeOffset from, DateTimeOffset to,
        CancellationToken ct = default) =>
        ApiJson.GetAsync<LossesDto>(http,
            ApiJson.Url("floor/losses", ("from", from.ToString("o")), ("to", to.ToString("o"))), ct);

    public async Task<byte[]?> GetPhotoAsync(Guid id, CancellationToken ct = default)
    {
        using var response = await http.GetAsync($"floor/reports/{id}/photo", ct);
        // A non-success status returns null instead of throwing.
        return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync(ct) : null;
    }
}
