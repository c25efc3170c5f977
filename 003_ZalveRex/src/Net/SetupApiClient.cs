using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalveRex.Contracts;
using ZalveRex.Services;

namespace ZalveRex.Net;

/// <summary>
/// Talks to the local API that sits directly over <c>SetupService</c>. Nothing
/// token-bearing: this is the first run, before there is anyone to sign in.
/// </summary>
public sealed class SetupApiClient
{
    private readonly HttpClient _httpClient;

    public SetupApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>Whether first-run setup still needs completing.</summary>
    public async Task<SetupStatusDto> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        // The relative "setup" path is resolved against the client's BaseAddress, so that address
        // must end in a slash or its last segment is dropped.
        using var response = await _httpClient.GetAsync("setup", cancellationToken);
        // Any non-success status becomes an ApiRequestException carrying the response, so callers
        // never read a body from a failed reply.
        if (!response.IsSuccessStatusCode)
            throw await ApiRequestException.FromResponseAsync(response, cancellationToken);

        // A body that parses as JSON null is treated as an error rather than passed back as a null
        // status.
        return await response.Content.ReadFromJsonAsync<SetupStatusDto>(cancellationToken)
            ?? throw new System.InvalidOperationException("The API returned an empty response.");
    }

    /// <summary>
    /// Completes first-run setup.
    /// </summary>
    public async Task<SetupStatusDto> CompleteSetupAsync(
        CompleteSetupDto request,
        CancellationToken cancellationToken = default)
    {
        // The same "setup" path as GetStatusAsync: GET reads the status and POST completes setup,
        // returning the status as it stands afterwards.
        using var response = await _httpClient.PostAsJsonAsync("setup", request, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw await ApiRequestException.FromResponseAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<SetupStatusDto>(cancellationToken)
            ?? throw new System.InvalidOperationException("The API returned an empty response.");
    }
}
