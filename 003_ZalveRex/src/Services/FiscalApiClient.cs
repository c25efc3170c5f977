using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalveRex.Services;

/// <summary>
/// Client for the service's fiscal (eTIMS) endpoints: settings, status, documents and their retry,
/// and the tax and item code mappings.
/// </summary>
public sealed class FiscalApiClient
{
    /// <summary>
    /// Every request path here is relative, so this client only works if the HttpClient was given a
    /// BaseAddress ending at the service's API root.
    /// </summary>
    private HttpClient _http;

    /// <summary>
    /// Initializes the API client with an http.
    /// </summary>
    /// <param name="http">The Http value.</param>
    public FiscalApiClient(HttpClient http)
    {
        _http = http;
    }

    public Task<FiscalSettingsDto> GetSettingsAsync(CancellationToken ct = default)
        => ApiJson.GetAsync<FiscalSettingsDto>(_http, "fiscal/settings", ct);

    public Task<FiscalSettingsDto> SaveSettingsAsync(object body, CancellationToken ct = default)
        => ApiJson.PutAsync<FiscalSettingsDto>(_http, "fiscal/settings", body, ct);

    /// <summary>
    /// Posts an empty JSON object rather than no body; the probe needs no input and reports its
    /// outcome in the returned Ok and Message.
    /// </summary>
    public Task<FiscalTestDto> TestAsync(CancellationToken ct = default)
        => ApiJson.PostAsync<FiscalTestDto>(_http, "fiscal/test", new { }, ct);

    public Task<FiscalStatusDto> GetStatusAsync(CancellationToken ct = default)
        => ApiJson.GetAsync<FiscalStatusDto>(_http, "fiscal/status", ct);

    /// <summary>
    /// A null status leaves the filter off, so the service returns documents of every status.
    /// </summary>
    public Task<List<FiscalDocumentDto>> GetDocumentsAsync(string? status, CancellationToken ct = default)
        => ApiJson.GetAsync<List<FiscalDocumentDto>>(_http, ApiJson.Url("fiscal/documents", ("status", status)), ct);

    /// <summary>
    /// Retry returns no payload, so success is judged by status code alone and any non-success
    /// response is raised as ApiRequestException.
    /// </summary>
    public async Task RetryAsync(Guid id, CancellationToken ct = default)
    {
        using HttpResponseMessage response = await _http.PostAsync($"fiscal/documents/{id}/retry", content: null, ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiRequestException.FromResponseAsync(response, ct);
    }

    public Task<List<TaxCodeRow>> GetTaxCodesAsync(CancellationToken ct = default)
        => ApiJson.GetAsync<List<TaxCodeRow>>(_http, "fiscal/codes/taxes", ct);

    /// <summary>
    /// A null code still goes out as {"zraTaxCode":null}, which is how a mapping is cleared rather than
    /// left unchanged.
    /// </summary>
    public async Task SaveTaxCodeAsync(Guid taxCategoryId, string? code, CancellationToken ct = default)
    {
        using HttpResponseMessage response = await _http.PutAsync(
            $"fiscal/codes/taxes/{taxCategoryId}",
            JsonContent.Create(new { zraTaxCode = code }), ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiRequestException.FromResponseAsync(response, ct);
    }

    /// <summary>
    /// missingOnly false maps to null so the parameter is left off entirely instead of sent as
    /// "false".
    /// </summary>
    public Task<List<ItemCodeRow>> GetItemCodesAsync(string? search, bool missingOnly, CancellationToken ct = default)
        => ApiJson.GetAsync<List<ItemCodeRow>>(
            _http, ApiJson.Url("fiscal/codes/items", ("search", search), ("missingOnly", missingOnly ? "true" : null)), ct);

    /// <summary>
    /// Only the three editable codes are sent; name, category and ZraItemCode stay as the service
    /// holds them.
    /// </summary>
    public async Task SaveItemCodeAsync(ItemCodeRow row, CancellationToken ct = default)
    {
        using HttpResponseMessage response = await _http.PutAsync(
            $"fiscal/codes/items/{row.ProductId}",
            JsonContent.Create(new
            {
                itemClassCode = row.ItemClassCode,
                packagingUnitCode = row.PackagingUnitCode,
                quantityUnitCode = row.QuantityUnitCode,
            }), ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiRequestException.FromResponseAsync(response, ct);
    }

    public Task<CodesRefreshDto> RefreshCodesAsync(CancellationToken ct = default)
        => ApiJson.PostAsync<CodesRefreshDto>(_http, "fiscal/codes/refresh", new { }, ct);

    /// <summary>
    /// classCode is appended to the path unencoded, so it must already be a valid path segment.
    /// </summary>
    public Task<List<FiscalCodeDto>> GetCodeListAsync(string classCode, CancellationToken ct = default)
        => ApiJson.GetAsync<List<FiscalCodeDto>>(_http, "fiscal/codes/list/" + classCode, ct);

    /// <summary>
    /// Searches ZRA item classes by name or code.
    /// </summary>
    /// <param name="search">Search text.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The list of matching item classes.</returns>
    public Task<List<FiscalCodeDto>> FindItemClassesAsync(string? search, CancellationToken ct = default)
        => ApiJson.GetAsync<List<FiscalCodeDto>>(_http, ApiJson.Url("fiscal/codes/item-classes", ("q", search)), ct);
}
