/*
 * Fetches the vehicle makes, each with its model names, from the API's vehicles path.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace ZalveRex.Services;

public sealed record VehicleMakeDto(string Name, IReadOnlyList<string> Models);

public sealed class VehiclesApiClient
{
    private readonly HttpClient _httpClient;

    public VehiclesApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<IReadOnlyList<VehicleMakeDto>> GetMakesAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync("vehicles", cancellationToken);

        // A non-success status throws an exception built from the response.
        if (!response.IsSuccessStatusCode)
        {
            throw await ApiRequestException.FromResponseAsync(response, cancellationToken);
        }

        // A null JSON body gives an empty list instead of null.
        return await response.Content.ReadFromJsonAsync<List<VehicleMakeDto>>(cancellationToken) ?? new();
    }
}
