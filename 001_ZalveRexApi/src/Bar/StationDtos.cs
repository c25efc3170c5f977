/*
 * Records pairing a category with a station name, which may be null.
 */
using System;

namespace ZalveRex.Api.Bar;

public sealed record StationResponse(Guid CategoryId, string CategoryName, string? Station);
public sealed record SaveStationRequest(string? Station);
