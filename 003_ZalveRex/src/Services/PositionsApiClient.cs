using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalveRex.Services;

/// <summary>What each position is allowed to do, and extra permissions given to one person for a while.</summary>
public sealed class PositionsApiClient
{
    private readonly HttpClient _http;

    public PositionsApiClient(HttpClient http)
    {
        _http = http;
    }

    public async Task<List<PositionDto>> GetPositionsAsync(CancellationToken cancellationToken = default)
    {
        // A null body becomes an empty list, so the screen shows no positions rather than failing.
        var positions = await _http.GetFromJsonAsync<List<PositionDto>>("api/pos/positions", cancellationToken);
        return positions ?? new List<PositionDto>();
    }

    public async Task<List<PermissionInfoDto>> GetCatalogueAsync(CancellationToken cancellationToken = default)
    {
        // The catalogue maps permission keys to readable names; an empty list leaves hints showing
        // raw keys.
        var permissions = await _http.GetFromJsonAsync<List<PermissionInfoDto>>("api/pos/positions/permissions", cancellationToken);
        return permissions ?? new List<PermissionInfoDto>();
    }

    public async Task<PositionDto> CreateAsync(SavePositionDto request, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/pos/positions", request, cancellationToken);
        var position = await ApiResponse.ReadAsync<PositionDto>(response, cancellationToken);
        // A success with no body is treated as a failure, so callers always get a position.
        return position ?? throw new ApiRequestException("The position was not created.");
    }

    public async Task<PositionDto> UpdateAsync(Guid id, SavePositionDto request, CancellationToken cancellationToken = default)
    {
        var response = await _http.PutAsJsonAsync($"api/pos/positions/{id}", request, cancellationToken);
        var position = await ApiResponse.ReadAsync<PositionDto>(response, cancellationToken);
        return position ?? throw new ApiRequestException("The position was not changed.");
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var response = await _http.DeleteAsync($"api/pos/positions/{id}", cancellationToken);
        // Nothing comes back; this only raises if the server refused, for example a position still
        // in use.
        await ApiResponse.ReadAsync(response, cancellationToken);
    }

    /// <summary>Extra permissions for a person, while their own position is paused (they end by themselves).</summary>
    public async Task<GrantDto> GrantAsync(Guid userId, GrantRequestDto request, CancellationToken cancellationToken = default)
    {
        // The grant belongs to the user, so it is posted under the user's address, not the
        // position's.
        var response = await _http.PostAsJsonAsync($"api/pos/users/{userId}/grants", request, cancellationToken);
        var grant = await ApiResponse.ReadAsync<GrantDto>(response, cancellationToken);
        // A missing body throws, so callers can read the grant's end time without a null check.
        return grant ?? throw new ApiRequestException("The permissions were not given.");
    }

    /// <summary>Ends extra permissions early, and puts that person back on their own position.</summary>
    public async Task RemoveGrantAsync(Guid userId, Guid grantId, CancellationToken cancellationToken = default)
    {
        var response = await _http.DeleteAsync($"api/pos/users/{userId}/grants/{grantId}", cancellationToken);
        // Only the status is checked; the caller reloads to see the person's position again.
        await ApiResponse.ReadAsync(response, cancellationToken);
    }
}
