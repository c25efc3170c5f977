/*
 * Wraps an injected HttpClient for product image endpoints, using URLs relative to its base
 * address. Downloads return raw bytes, or null when the service answers 404, and other failures
 * throw the exception from ApiRequestException.FromResponseAsync. Uploads send picture and
 * thumbnail as base64 in a JSON PUT and return the new image version.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace ZalveRex.Services;

public sealed record ProductImageVersionDto(Guid ProductId, long Version);

/// <summary>The picture and its thumbnail as base64 text (the service's UploadProductImageRequest).</summary>
public sealed record UploadProductImageDto(string ImageBase64, string ThumbnailBase64);

public sealed class ProductImagesApiClient
{
    private readonly HttpClient _http;

    public ProductImagesApiClient(HttpClient http)
    {
        _http = http;
    }

    public Task<byte[]?> GetImageAsync(Guid productId, CancellationToken ct = default)
        => GetBytesAsync($"products/{productId}/image", ct);

    public Task<byte[]?> GetThumbnailAsync(Guid productId, CancellationToken ct = default)
        => GetBytesAsync($"products/{productId}/image/thumbnail", ct);

    /// <summary>
    /// Base64 makes the body about a third larger than the raw bytes, since each 3 bytes become 4
    /// characters.
    /// </summary>
    public Task<ProductImageVersionDto> UploadAsync(Guid productId, byte[] image, byte[] thumbnail, CancellationToken ct = default)
        => ApiJson.PutAsync<ProductImageVersionDto>(
            _http,
            $"products/{productId}/image",
            new UploadProductImageDto(Convert.ToBase64String(image), Convert.ToBase64String(thumbnail)),
            ct);

    public async Task DeleteAsync(Guid productId, CancellationToken ct = default)
    {
        using var response = await _http.DeleteAsync($"products/{productId}/image", ct);
        if (!response.IsSuccessStatusCode)
        {
            throw await ApiRequestException.FromResponseAsync(response, ct);
        }
    }

    /// <summary>
    /// take goes into the query string as given, so the default call requests
    /// products/frequent?take=10.
    /// </summary>
    public Task<List<ProductDto>> GetFrequentAsync(int take = 10, CancellationToken ct = default)
        => ApiJson.GetAsync<List<ProductDto>>(_http, $"products/frequent?take={take}", ct);

    private async Task<byte[]?> GetBytesAsync(string url, CancellationToken ct)
    {
        using var response = await _http.GetAsync(url, ct);
        // 404 is checked before the success test, so a missing image yields null instead of an
        // exception.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
        if (!response.IsSuccessStatusCode)
        {
            throw await ApiRequestException.FromResponseAsync(response, ct);
        }
        return await response.Content.ReadAsByteArrayAsync(ct);
    }
}
