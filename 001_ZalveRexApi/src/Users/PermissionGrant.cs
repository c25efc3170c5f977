namespace ZalveRex.Api.Users;

/// <summary>
/// Extra rights the owner switched on for one account, with an optional end.
/// Once a grant has expired, any session that began before the expiry is
/// signed out (see TokenAuthenticationHandler).
/// </summary>
public sealed class PermissionGrant
{
    /// <summary>
    /// This limits the length of Label.
    /// </summary>
    public const int LabelMaxLength = 100;
    public const int ReasonMaxLength = 200;

    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public List<string> Permissions { get; set; } = [];
    public string? Label { get; set; }
    /// <summary>Why the owner granted this; optional.</summary>
    public string? Reason { get; set; }
    /// <summary>Null for a grant with no end.</summary>
    public DateTimeOffset? ExpiresAt { get; set; }
    /// <summary>
    /// The account that switched the grant on; RemovedByUserId records the one that removed it.
    /// </summary>
    public Guid GrantedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>Non-null once the grant has been removed.</summary>
    public DateTimeOffset? RemovedAt { get; set; }
    public Guid? RemovedByUserId { get; set; }

    /// <summary>Whether this grant is in force at `now` — neither removed nor past its own deadline.</summary>
    public bool IsActiveAt(DateTimeOffset now) => RemovedAt is null && (ExpiresAt is not { } at || at > now);
}
