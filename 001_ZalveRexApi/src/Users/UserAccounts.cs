namespace ZalveRex.Api.Users;

/// <summary>
/// A person who can sign in: a cashier, or an admin who manages the shop.
/// </summary>
public sealed class User
{
    public const int UsernameMaxLength = 50;
    public const int DisplayNameMaxLength = 100;
    /// <summary>
    /// The range of password lengths allowed.
    /// </summary>
    public const int MinPasswordLength = 6;
    public const int MaxPasswordLength = 128;

    public Guid Id { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public UserRole Role { get; set; }
    public string PasswordHash { get; set; } = "";
    public bool IsActive { get; set; } = true;
    /// <summary>The position last applied to this account, or null.</summary>
    public Guid? PositionId { get; set; }
    /// <summary>
    /// This is stored per account. The request-time check in CurrentUser.MayCollectPayments uses
    /// claims instead.
    /// </summary>
    public bool MayCollectPayments { get; set; }
    public bool OwnMobileMoney { get; set; }
    /// <summary>
    /// Every shop this user may work in. Admins are unrestricted regardless.
    /// </summary>
    public List<Guid> ShopIds { get; set; } = [];
    /// <summary>
    /// FailedLogins and LockedUntil hold the state that locks the account after repeated failed
    /// logins.
    /// </summary>
    public int FailedLogins { get; set; }
    public DateTimeOffset? LockedUntil { get; set; }
    public DateTimeOffset? LastLoginAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>One row per login: its own token (stored only as a hash) and expiry.</summary>
public sealed class UserSession
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public User User { get; set; } = default!;
    public string TokenHash { get; set; } = "";
    /// <summary>Name the device gave at sign-in — null for a browser login, which gets the shorter session.</summary>
    public string? DeviceName { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// This moves forward on use, up to now plus the lifetime that matches the device.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }
}

/// <summary>
/// Every field is nullable, so one request shape can serve both creating and updating an account. A
/// field left out means no value was given.
/// </summary>
public sealed record SaveUserRequest(
    string? Username,
    string? DisplayName,
    string? Role,
    bool? IsActive,
    IReadOnlyList<Guid>? ShopIds,
    string? Password,
    Guid? PositionId = null);
