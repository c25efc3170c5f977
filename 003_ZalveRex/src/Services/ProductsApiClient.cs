/*
 * Wraps HTTP calls to the products endpoints of an API, with paths relative to the injected
 * HttpClient's base address. Each method sends one request, turns a non-success status into an
 * ApiRequestException built from the response, and deserializes the JSON body into product DTOs.
 * Only the by-number lookup treats 404 as a normal outcome.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ZalveRex.Services;

/// <summary>
/// Request body for creating a product; the JsonPropertyName attributes fix the camelCase wire
/// names, and Pharmacy defaults to null so callers can omit it.
/// </summary>
public sealed record CreateProductDto(
    [property: JsonPropertyName("sku")] string Sku,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("barcode")] string Barcode,
    [property: JsonPropertyName("unitPrice")] decimal UnitPrice,
    [property: JsonPropertyName("maxDiscountPercent")] decimal? MaxDiscountPercent,
    [property: JsonPropertyName("reorderLevel")] decimal? ReorderLevel,
    [property: JsonPropertyName("isService")] bool IsService,
    [property: JsonPropertyName("categoryId")] Guid? CategoryId,
    [property: JsonPropertyName("taxCategoryId")] Guid? TaxCategoryId,
    [property: JsonPropertyName("autoPart")] AutoPartDto AutoPart,
    [property: JsonPropertyName("pharmacy")] PharmacyDto Pharmacy = null);

public sealed class ProductsApiClient(HttpClient httpClient)
{
    private readonly HttpClient _httpClient = httpClient;

    /// <summary>
    /// Searches without a category filter by delegating to the overload below.
    /// </summary>
    public async Task<IReadOnlyList<ProductDto>> GetProductsAsync(string? search = null, CancellationToken cancellationToken = default)
        => await GetProductsAsync(search, null, cancellationToken);

    public async Task<IReadOnlyList<ProductDto>> GetProductsAsync(string? search, Guid? categoryId, CancellationToken cancellationToken = default)
    {
        // The search text is trimmed first, so "  brake " is sent as "brake"; the category is sent
        // as its Guid string.
        var url = ApiJson.Url("products", ("search", search?.Trim()), ("categoryId", categoryId?.ToString()));
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw await ApiRequestException.FromResponseAsync(response, cancellationToken);
        }

        // A JSON null body yields an empty list rather than null.
        return await response.Content.ReadFromJsonAsync<List<ProductDto>>(cancellationToken) ?? [];
    }

    public async Task<ProductDto?> GetByNumberAsync(long number, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"products/by-number/{number}", cancellationToken);
        // 404 is checked before the general success test, so an unknown number returns null
        // instead of throwing.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            throw await ApiRequestException.FromResponseAsync(response, cancellationToken);
        }

        // This can also be null if the body is JSON null.
        return await response.Content.ReadFromJsonAsync<ProductDto?>(cancellationToken);
    }

    public async Task<ProductDto> CreateProductAsync(CreateProductDto request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync("products", request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw await ApiRequestException.FromResponseAsync(response, cancellationToken);
        }

        // A JSON null body is an error here because callers expect the created product back.
        return await response.Content.ReadFromJsonAsync<ProductDto>(cancellationToken)
               ?? throw new InvalidOperationException("The API returned an empty response.");
    }

    /// <summary>
    /// Sends a PUT to the product's id and returns the server's updated copy, with the same failure
    /// handling as creation.
    /// </summary>
    public async Task<ProductDto> UpdateProductAsync(Guid id, UpdateProductDto request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync($"products/{id}", request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw await ApiRequestException.FromResponseAsync(response, cancellationToken);
        }

        return await response.Content.ReadFromJsonAsync<ProductDto>(cancellationToken)
               ?? throw new InvalidOperationException("The API returned an empty response.");
    }
}
