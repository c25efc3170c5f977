/*
 * Wraps the shop API's category endpoints over the injected HttpClient, so the relative paths
 * resolve against that client's base address. Each method except AddCommonAsync sends its request,
 * passes the response to EnsureSuccessAsync, and only then reads the JSON body. A failed status
 * becomes an ApiRequestException built from that response.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace ZalveRex.Services;

public sealed record CategoryDto(Guid Id, string Name, bool IsActive);
/// <summary>
/// Sent as the PUT body by UpdateCategoryAsync, so an update carries both the name and the active
/// flag.
/// </summary>
public sealed record SaveCategoryDto(string Name, bool IsActive);

public sealed class CategoriesApiClient
{
    private readonly HttpClient _httpClient;

    public CategoriesApiClient(HttpClient httpClient) => _httpClient = httpClient;

    /// <summary>Adds the common categories the shop doesn't already have.</summary>
    public Task<CommonDataResultDto> AddCommonAsync(CancellationToken cancellationToken = default)
        => ApiJson.PostAsync<CommonDataResultDto>(_httpClient, "categories/common",
            new { }, cancellationToken);

    public async Task<IReadOnlyList<CategoryDto>> GetCategoriesAsync(CancellationToken cancellationToken = default)
    {
        // The using declaration keeps the response alive until the body has been read, then
        // disposes it.
        using var response = await _httpClient.GetAsync("categories", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A literal JSON null body becomes an empty list rather than null.
        return await response.Content.ReadFromJsonAsync<List<CategoryDto>>(cancellationToken) ?? [];
    }

    public async Task<CategoryDto> CreateCategoryAsync(string name, CancellationToken cancellationToken = default)
    {
        // Creation sends only a Name property, so no IsActive value goes out with it.
        using var response = await _httpClient.PostAsJsonAsync("categories", new { Name = name }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadCategoryAsync(response, cancellationToken);
    }

    public async Task<CategoryDto> UpdateCategoryAsync(Guid id, SaveCategoryDto request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync($"categories/{id}", request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadCategoryAsync(response, cancellationToken);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw await ApiRequestException.FromResponseAsync(response, cancellationToken);
        }
    }

    /// <summary>
    /// Unlike the list read, a null single category throws, so callers always receive a category
    /// object.
    /// </summary>
    private static async Task<CategoryDto> ReadCategoryAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        => await response.Content.ReadFromJsonAsync<CategoryDto>(cancellationToken)
           ?? throw new InvalidOperationException("The API returned an empty response.");
}
