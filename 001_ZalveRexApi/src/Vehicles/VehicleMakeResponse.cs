/*
 * Carries a make's name with a read-only list of model names.
 */
namespace ZalveRex.Api.Vehicles;

public sealed record VehicleMakeResponse(string Name, IReadOnlyList<string> Models);
