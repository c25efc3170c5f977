/*
 * Request body carrying a position's name and its list of permission strings.
 */
namespace ZalveRex.Api.Users;

public sealed record SavePositionRequest(
    string Name,
    IReadOnlyList<string> Permissions);
