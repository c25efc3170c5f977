/*
 * Wraps an HttpClient for the user list, creating and changing users, resetting a password and
 * making a phone sign-in code, all under the api/pos/users path relative to the client's base
 * address. Writes send their body as JSON and hand the response to ApiResponse.ReadAsync. Where a
 * user or link is expected, a null result becomes an ApiRequestException, so callers get either an
 * object or an exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalveRex.Services;

/// <summary>People who sign in, and their role.</summary>
public sealed class UsersApiClient
{
    private readonly HttpClient _http;

    public UsersApiClient(HttpClient http)
    {
        _http = http;
    }

    public async Task<List<UserDto>> GetUsersAsync(CancellationToken cancellationToken = default)
    {
        // A JSON null body becomes an empty list, so the caller can count and loop without a null
        // check.
        var users = await _http.GetFromJsonAsync<List<UserDto>>("api/pos/users", cancellationToken);
        return users ?? new List<UserDto>();
    }

    public async Task<UserDto> CreateUserAsync(SaveUserDto request, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/pos/users", request, cancellationToken);
        var user = await ApiResponse.ReadAsync<UserDto>(response, cancellationToken);
        return user ?? throw new ApiRequestException("The user was not created.");
    }

    public async Task<UserDto> UpdateUserAsync(Guid id, SaveUserDto request, CancellationToken cancellationToken = default)
    {
        // Create and update share SaveUserDto; the id in the path selects which user is changed.
        var response = await _http.PutAsJsonAsync($"api/pos/users/{id}", request, cancellationToken);
        var user = await ApiResponse.ReadAsync<UserDto>(response, cancellationToken);
        return user ?? throw new ApiRequestException("The user was not changed.");
    }

    public async Task ResetPasswordAsync(Guid id, string newPassword, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            $"api/pos/users/{id}/reset-password",
            new ResetPasswordDto(newPassword),
            cancellationToken);
        // The non-generic ReadAsync is awaited only for its handling of the response; nothing is
        // returned to the caller.
        await ApiResponse.ReadAsync(response, cancellationToken);
    }

    /// <summary>
    /// A one-time code that signs this user in on their own phone, as themselves.
    /// </summary>
    public async Task<PhoneLinkDto> CreateStaffPhoneLinkAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // content: null sends a POST with no body, so the id in the path is all the request
        // carries.
        var response = await _http.PostAsync($"api/pos/users/{id}/phone-link", content: null, cancellationToken);
        var link = await ApiResponse.ReadAsync<PhoneLinkDto>(response, cancellationToken);
        return link ?? throw new ApiRequestException("The code could not be made.");
    }
}
