/*
 * Records for saving a happy hour and reporting an active one.
 */
using System;
using System.Collections.Generic;

namespace ZalveRex.Api.Bar;

/// <summary>
/// Only Name and the two time strings are non-nullable; every other field may be null.
/// </summary>
public sealed record SaveHappyHourRequest(
    string Name,
    int?   Days,
    string StartTime,
    string EndTime,
    decimal? DiscountPercent,
    IReadOnlyList<Guid>? CategoryIds,
    bool?  IsActive
);

public sealed record ActiveHappyHourResponse(
    Guid Id,
    string Name,
    decimal DiscountPercent,
    IReadOnlyList<Guid> CategoryIds,
    string EndsAt
);
