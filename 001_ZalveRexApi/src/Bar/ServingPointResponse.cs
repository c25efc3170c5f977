/*
 * Carries one serving point's id, name, open flag and sort position back to callers.
 */
namespace ZalveRex.Api.Bar;

public sealed record ServingPointResponse(Guid Id, string Name, bool IsActive, int SortOrder);
