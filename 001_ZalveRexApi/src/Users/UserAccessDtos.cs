/*
 * Immutable records describing a user's access: a position name with its permission list, plus
 * extra grants that each carry their own permissions and metadata.
 */
namespace ZalveRex.Api.Users;

public sealed record UserAccess(
    string           PositionName,
    IReadOnlyList<string> Permissions,
    IReadOnlyList<GrantResponse> Extra);

/// <summary>
/// Label, Reason, ExpiresAt and RemovedAt are nullable and may be absent.
/// </summary>
public sealed record GrantResponse(
    Guid                 Id,
    IReadOnlyList<string> Permissions,
    string?              Label,
    string?              Reason,
    DateTimeOffset?      ExpiresAt,
    DateTimeOffset       CreatedAt,
    string               GrantedBy,
    DateTimeOffset?      RemovedAt);
