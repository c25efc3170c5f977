/*
 * Immutable records carry position and permission data in responses and in a permission-grant
 * request.
 */
using System.ComponentModel.DataAnnotations;

namespace ZalveRex.Api.Users;

public sealed record PositionResponse(Guid Id, string Name, IReadOnlyList<string> Permissions,
    int SortOrder, int Users);
public sealed record PermissionInfoResponse(string Key, string Group, string Name, string Description);
/// <summary>
/// Data-annotation validation rejects a missing or empty Permissions list, while the label, reason,
/// hours and until values may all be omitted.
/// </summary>
public sealed record GrantPermissionsRequest(
    [Required][MinLength(1)] IReadOnlyList<string> Permissions, string? Label, string? Reason,
    int? Hours, DateTimeOffset? Until);
