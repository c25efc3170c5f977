/*
 * Fetches the server's health route, relative to the client's base address, and returns its Status
 * text; a failure status code or a JSON null body throws.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace ZalveRex.Services;

public sealed class ApiHealthClient
{
    private readonly HttpClient _httpClient;

    public ApiHealthClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<string> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync("health", cancellationToken);
        response.EnsureSuccessStatusCode();

        var payload = await response.Content.ReadFromJsonAsync<HealthResponse>(cancellationToken);
        return (payload
            ?? throw new InvalidOperationException("The API returned an empty response.")).Status;
    }

    private sealed class HealthResponse
    {
        /// <summary>
        /// Starts empty, so a body without a status field yields an empty string instead of null.
        /// </summary>
        public string Status { get; set; } = "";
    }
}
