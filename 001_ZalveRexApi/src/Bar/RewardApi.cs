using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Bar;

/// <summary>
/// A reward's JSON shape. `Rule` is the human-readable engine phrase
/// ("Next 5 rounds free" / "Free menu item at 500 kr") the Back Office lists
/// render verbatim — sentences are the engine's, the surfaces' job is display.
/// </summary>
public sealed record RewardResponse(
    Guid Id,
    string Name,
    string Kind,
    decimal Threshold,
    Guid? ProductId,
    string? ProductName,
    string Rule);

/// <summary>Create/edit body. `Kind` is `rounds` | `spend`.</summary>
public sealed record SaveRewardRequest(
    string? Name,
    string? Kind,
    decimal? Threshold,
    Guid? ProductId);

/// <summary>A tab's standing against one reward — the full card.</summary>
public sealed record RewardStatus(
    Guid RewardId,
    string Name,
    string Kind,
    decimal Threshold,
    decimal Have,
    bool Ready,
    string Text);
