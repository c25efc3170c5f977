namespace ZalveRex.Api.Users;

/// <summary>
/// What a signed-in staff member is allowed to do: their job title, their permissions, and any
/// temporary add-ons they still have. Admins are never limited.
/// </summary>
public sealed record UserAccess(
    string? JobTitle,
    IReadOnlyList<string> Permissions,
    IReadOnlyList<GrantResponse> Grants);
