using System;
using System.Collections.Generic;

namespace ZalveRex.Api.Bar;

/// <summary>
/// Response body for a bar regular lookup.
/// </summary>
/// <param name="Code">Member code.</param>
/// <param name="Visits">Total visits recorded.</param>
/// <param name="Spent">Total value of recorded visits.</param>
/// <param name="FirstVisit">First visit timestamp.</param>
/// <param name="LastVisit">Most recent visit timestamp.</param>
/// <param name="RewardsGiven">Rewards already granted.</param>
/// <param name="Rewards">Reward progress rows.</param>
public sealed record RegularResponse(
    string Code,
    int Visits,
    decimal Spent,
    DateTimeOffset? FirstVisit,
    DateTimeOffset? LastVisit,
    int RewardsGiven,
    IReadOnlyList<RewardStatus> Rewards);

/// <summary>
/// Request body for setting a bar regular.
/// </summary>
/// <param name="Code">Member code.</param>
public sealed record SetRegularRequest(string Code);
