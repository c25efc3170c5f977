/*
 * Wraps an HttpClient to read, create, change and delete positions, and to give or end a person's
 * time-limited extra permissions, all through paths relative to the client's base address. Reads
 * return an empty list when the body deserializes to null. Create, update and grant turn a null
 * result into an ApiRequestException, so callers can use the returned object without a null check.
 * The two delete calls check the status code themselves and throw the exception built by
 * ApiRequestException.FromResponseAsync on failure.
 */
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
    /// <summary>
    /// Supplied by the caller; its BaseAddress decides where each relative path below is sent.
    /// </summary>
    private readonly HttpClient _http;

    public PositionsApiClient(HttpClient http)
    {
        _http = http;
    }

    public async Task<List<PositionDto>> GetPositionsAsync(CancellationToken cancellationToken = default)
    {
        // GetFromJsonAsync throws HttpRequestException on a non-success status; a literal JSON
        // null body yields null, which becomes an empty list on the next line.
        var positions = await _http.GetFromJsonAsync<List<PositionDto>>("positions", cancellationToken);
        return positions ?? new List<PositionDto>();
    }

    public async Task<List<PermissionInfoDto>> GetPermissionsAsync(CancellationToken cancellationToken = default)
    {
        var permissions = await _http.GetFromJsonAsync<List<PermissionInfoDto>>("positions/permissions", cancellationToken);
        return permissions ?? new List<PermissionInfoDto>();
    }

    public async Task<PositionDto> CreateAsync(string name, List<string> permissions, CancellationToken cancellationToken = default)
    {
        var request = new SavePositionDto(name, permissions);
        var position = await ApiJson.PostAsync<PositionDto>(_http, "positions", request, cancellationToken);
        return position ?? throw new ApiRequestException("The position was not created.");
    }

    public async Task<PositionDto> UpdateAsync(Guid id, string name, List<string> permissions, CancellationToken cancellationToken = default)
    {
        var request = new SavePositionDto(name, permissions);
        // The id goes in the path, while name and permissions travel in the same SavePositionDto
        // body that create sends.
        var position = await ApiJson.PutAsync<PositionDto>(_http, $"positions/{id}", request, cancellationToken);
        return position ?? throw new ApiRequestException("The position was not changed.");
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var response = await _http.DeleteAsync($"positions/{id}", cancellationToken);
        // FromResponseAsync is awaited before the throw, so it can still read the response before
        // the using declaration disposes it.
        if (!response.IsSuccessStatusCode) throw await ApiRequestException.FromResponseAsync(response, cancellationToken);
    }

    /// <summary>Extra permissions for a person, while their own position is paused (they end by themselves).</summary>
    public async Task<GrantDto> GrantAsync(Guid userId, GrantRequestDto request, CancellationToken cancellationToken = default)
    {
        var grant = await ApiJson.PostAsync<GrantDto>(_http, $"users/{userId}/grants", request, cancellationToken);
        return grant ?? throw new ApiRequestException("The permissions were not given.");
    }

    /// <summary>Ends extra permissions early, and puts that person back on their own position.</summary>
    public async Task RemoveGrantAsync(Guid userId, Guid grantId, CancellationToken cancellationToken = default)
    {
        // Both ids go in the path; success is judged only by the status code, and any body is
        // ignored.
        using var response = await _http.DeleteAsync($"users/{userId}/grants/{grantId}", cancellationToken);
        if (!response.IsSuccessStatusCode) throw await ApiRequestException.FromResponseAsync(response, cancellationToken);
    }
}
