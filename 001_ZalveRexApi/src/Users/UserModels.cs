/*
 * Immutable request and response shapes for login and user data; a login response carries a token,
 * its expiry and the user's profile with shops, position and permissions.
 */
using ZalveRex.Licensing;

namespace ZalveRex.Api.Users;

public sealed record LoginRequest(string Username, string Password);

public sealed record UserResponse(
    Guid Id,
    string Username,
    string DisplayName,
    string Role,
    bool IsActive,
    IReadOnlyList<Guid> ShopIds,
    DateTimeOffset? LastLoginAt,
    bool MayCollectPayments,
    Guid? PositionId,
    string Position,
    IReadOnlyList<string> Permissions,
    IReadOnlyList<GrantResponse> ExtraPermissions);

public sealed record LoginResponse(
    string Token,
    DateTimeOffset ExpiresAt,
    UserResponse User);

/// <summary>
/// Carries only whether any user exists yet.
/// </summary>
public sealed record AuthStatusResponse(bool HasUsers);
