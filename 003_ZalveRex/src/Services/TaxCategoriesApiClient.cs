/*
 * Wraps a given HttpClient to list, create and update tax categories and to add a common set. Each
 * method hands a relative path, plus any body, to an ApiJson helper and returns its nullable typed
 * result.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace ZalveRex.Services;

public sealed record SaveTaxCategoryDto(string Name, decimal RatePercent, bool IsActive);

public sealed record CommonDataResultDto(int Added, string Message);

public sealed class TaxCategoriesApiClient
{
    private readonly HttpClient http;

    public TaxCategoriesApiClient(HttpClient http)
    {
        this.http = http;
    }

    /// <summary>
    /// Posts an empty object as the body, and the reply's Added count and Message describe the
    /// outcome.
    /// </summary>
    public Task<CommonDataResultDto?> AddCommonAsync(CancellationToken ct = default)
        => ApiJson.PostAsync<CommonDataResultDto>(http, "tax-categories/common", new { }, ct);

    public Task<List<TaxCategoryDto>?> GetAsync(CancellationToken ct = default)
        => ApiJson.GetAsync<List<TaxCategoryDto>>(http, "tax-categories", ct);

    public Task<TaxCategoryDto?> CreateAsync(SaveTaxCategoryDto tax, CancellationToken ct = default)
        => ApiJson.PostAsync<TaxCategoryDto>(http, "tax-categories", tax, ct);

    /// <summary>
    /// The id goes into the path, and the body replaces name, rate and active flag.
    /// </summary>
    public Task<TaxCategoryDto?> UpdateAsync(Guid id, SaveTaxCategoryDto tax, CancellationToken ct = default)
        => ApiJson.PutAsync<TaxCategoryDto>(http, $"tax-categories/{id}", tax, ct);
}
