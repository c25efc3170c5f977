/*
 * Provides typed clients for the auth and user endpoints, plus the session that holds the
 * signed-in user. Each client wraps a given HttpClient and uses relative paths, which resolve
 * against that client's base address. Most calls go through ApiJson, while logout and the two
 * password calls use the HttpClient directly. AuthSession.SignIn stores the login result's user
 * and puts its token in the HttpClient's default Authorization header. Requests sent through that
 * HttpClient then carry the bearer token until SignOut clears it.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;

namespace ZalveRex.Services;

/// <summary>
/// Request body for both creating and updating a user; PositionId is null when the caller leaves it
/// out.
/// </summary>
public sealed record SaveUserDto(
    string Username,
    string DisplayName,
    string Role,
    bool IsActive,
    IReadOnlyList<Guid> ShopIds,
    string Password,
    Guid? PositionId = null);

public sealed class AuthApiClient(HttpClient http)
{
    public Task<AuthStatusDto> GetStatusAsync(CancellationToken ct = default)
        => ApiJson.GetAsync<AuthStatusDto>(http, "auth/status", ct);

    public Task<AuthStatusDto> CreateFirstAdminAsync(string username, string displayName, string password,
        CancellationToken ct = default)
        => ApiJson.PostAsync<AuthStatusDto>(http, "auth/first-admin",
            new { username, displayName, password }, ct);

    public Task<LoginResultDto> LoginAsync(string username, string password, CancellationToken ct = default)
        => ApiJson.PostAsync<LoginResultDto>(http, "auth/login", new { username, password }, ct);

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // The response is only disposed and its status is never checked, so a non-success reply
        // does not throw here.
        using var _ = await http.PostAsync("auth/logout", content: null, cancellationToken: ct);
    }

    // Changes the caller's own password; the current one is sent along.
    public async Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default)
    {
        using var response = await http.PostAsJsonAsync("auth/change-password",
            new { currentPassword, newPassword }, ct);

        // A non-success status becomes an exception built from the response; on success no body is
        // read.
        if (!response.IsSuccessStatusCode)
        {
            throw await ApiRequestException.FromResponseAsync(response, ct);
        }
    }
}

public sealed class UsersApiClient(HttpClient http)
{
    public Task<PhoneLinkDto> CreateStaffPhoneLinkAsync(Guid userId, CancellationToken ct = default)
        => ApiJson.PostAsync<PhoneLinkDto>(http, $"phone-link/staff/{userId}", new { }, ct);

    public Task<List<UserDto>> GetUsersAsync(CancellationToken ct = default)
        => ApiJson.GetAsync<List<UserDto>>(http, "users", ct)!;

    public Task<UserDto> CreateUserAsync(SaveUserDto user, CancellationToken ct = default)
        => ApiJson.PostAsync<UserDto>(http, "users", user, ct);

    public Task<UserDto> UpdateUserAsync(Guid id, SaveUserDto user, CancellationToken ct = default)
        => ApiJson.PutAsync<UserDto>(http, $"users/{id}", user, ct);

    // Sets another user's password (no current password required).
    public async Task ResetPasswordAsync(Guid id, string newPassword, CancellationToken ct = default)
    {
        // Only the new password is sent, and failures throw the same way as in
        // ChangePasswordAsync.
        using var response = await http.PostAsJsonAsync($"users/{id}/password", new { newPassword }, ct);

        if (!response.IsSuccessStatusCode)
        {
            throw await ApiRequestException.FromResponseAsync(response, ct);
        }
    }
}

// Login session: the signed-in user and the bearer token on the shared HttpClient.
public sealed class AuthSession(HttpClient http)
{
    // Raised on the UI thread when the session has expired.
    public static event System.Action? Expired;

    public UserDto? User { get; private set; }
    /// <summary>
    /// Static, so every AuthSession instance shares it and it can be read without one; SignIn and
    /// SignOut set and clear it together with User.
    /// </summary>
    public static Guid? CurrentUserId { get; private set; }

    public bool IsSignedIn => User is not null;
    /// <summary>
    /// While no user is signed in, each of these checks returns false.
    /// </summary>
    public bool IsAdmin => User?.IsAdmin == true;
    public bool Has(string permission) => User?.Has(permission) == true;
    public bool UsesBackOffice => User?.UsesBackOffice == true;

    public void SignIn(LoginResultDto login)
    {
        User = login.User;
        CurrentUserId = login.User.Id;
        // The token goes on the default headers, so every later request through this HttpClient
        // carries it, not just one call.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.Token);
    }

    public void SignOut()
    {
        User = null;
        CurrentUserId = null;
        http.DefaultRequestHeaders.Authorization = null;
    }

    // Whether the current user may act at a shop. Administrators, and users
    // with no restriction, may act anywhere; a restricted user only at their
    // own shops.
    public bool MayUseShop(Guid? shopId)
        => User is null || User.IsAdmin || User.ShopIds.Count == 0
           || User.ShopIds.Contains(shopId ?? Guid.Empty);

    /// <summary>
    /// BeginInvoke queues the handlers onto the UI thread and returns without waiting; if there is
    /// no current Application, nothing is raised.
    /// </summary>
    internal static void RaiseExpired()
    {
        // HttpClient continuations run off the UI thread.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Expired?.Invoke());
    }
}
