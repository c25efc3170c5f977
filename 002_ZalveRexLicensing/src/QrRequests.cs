using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalveRex.Licensing;

/// <summary>Body posted to <c>/api/qr/status</c>.</summary>
/// <param name="Status"><c>served</c> or <c>pending</c>.</param>
/// <param name="From">Which board sent it — required when marking a table served.</param>
/// <param name="Reason">Drinks-only — the customer's reason for ringing.</param>
/// <param name="TabNumber">Which table's drinks went out.</param>
/// <param name="By">Who rang it — the waiter's name for a drinks table; omit for the kitchen's food.</param>
/// <param name="HasDrinks">With <c>pending</c> — the table's tab has unserved drinks on it.</param>
/// <param name="HasFood">With <c>pending</c> — the ticket includes kitchen items.</param>
/// <param name="KitchenNumber">The kitchen's per-ticket number, so a food poke carries the same number the printed ticket showed.</param>
public sealed record QrStatusRequest(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("from")]   string? From         = null,
    [property: JsonPropertyName("reason")] string? Reason       = null,
    [property: JsonPropertyName("tab")]    long?   TabNumber    = null,
    [property: JsonPropertyName("by")]     string? By           = null,
    [property: JsonPropertyName("drinks")] bool?   HasDrinks    = null,
    [property: JsonPropertyName("food")]   bool?   HasFood      = null,
    [property: JsonPropertyName("num")]    long?   KitchenNumber = null);

/// <summary>Body posted to <c>/api/qr/food</c>.</summary>
public sealed record QrFoodRequest([property: JsonPropertyName("status")] string Status);

/// <summary>
/// <c>GET /api/qr/promotion</c> — a promotion the digital menu shows, running from
/// <see cref="StartsAt"/> to <see cref="EndsAt"/>. With <see cref="RepeatDays"/> &gt; 0 the
/// window repeats and <see cref="NextAt"/> names today's occurrence.
/// </summary>
/// <param name="Id">The promotion's Guid.</param>
/// <param name="Title">Headline.</param>
/// <param name="Detail">The full sign-board wording.</param>
/// <param name="StartsAt">Shown-from time (UTC).</param>
/// <param name="EndsAt">Shown-until time (UTC) — the instance's end on the repeat cycle.</param>
/// <param name="RepeatDays">A whole-day cycle; 0 = a one-off window.</param>
/// <param name="StartTime">Optional time of day this ad starts, <c>"HH:mm"</c> in the restaurant's local time.
/// Absent = all day. Both times is a daily window.</param>
/// <param name="EndTime">Optional time of day this ad stops, <c>"HH:mm"</c> in the restaurant's local time.</param>
/// <param name="NextAt">Today's occurrence's start (UTC) for a repeat ad. Null for a one-off.</param>
/// <param name="GiveawayCount">How many the restaurant gives away per giveaway round
/// (display-only); absent for a promo that carries no giveaway.</param>
/// <param name="GiveawayItems">What can be won in this round; absent when the restaurant named none.</param>
/// <param name="GiveawayLeft">How many of this round's giveaways remain.</param>
/// <param name="Performers">The promotion's performers (a DJ, a singer…).</param>
public sealed record QrPromoOut(
    [property: JsonPropertyName("id")]             Guid Id,
    [property: JsonPropertyName("title")]          string Title,
    [property: JsonPropertyName("detail")]         string Detail,
    [property: JsonPropertyName("startsAt")]       DateTimeOffset StartsAt,
    [property: JsonPropertyName("endsAt")]         DateTimeOffset EndsAt,
    [property: JsonPropertyName("repeatDays")]     int RepeatDays = 0,
    [property: JsonPropertyName("startTime")]      string? StartTime = null,
    [property: JsonPropertyName("endTime")]        string? EndTime = null,
    [property: JsonPropertyName("nextAt")]         DateTimeOffset? NextAt = null,
    [property: JsonPropertyName("giveawayCount")]  int? GiveawayCount = null,
    [property: JsonPropertyName("giveawayItems")]  IReadOnlyList<QrGiveawayItem>? GiveawayItems = null,
    [property: JsonPropertyName("giveawayLeft")]   int? GiveawayLeft = null,
    [property: JsonPropertyName("performers")]     IReadOnlyList<QrPerformerIn>? Performers = null);

/// <summary>A regular customer's code.</summary>
/// <param name="Code">The code as read.</param>
public sealed record QrRegularCode(
    [property: JsonPropertyName("code")] string Code);

/// <summary>A regular customer's progress toward vouchers.</summary>
/// <param name="Progress">What they have earned since their last code; null
/// when they have nothing waiting.</param>
/// <param name="Ready">Vouchers fully earned, each its own string.</param>
public sealed record QrRegularProgress(
    [property: JsonPropertyName("progress")] IReadOnlyList<string>? Progress,
    [property: JsonPropertyName("ready")]    IReadOnlyList<string>? Ready);

/// <summary>A performer booked for a promotion, as the till sends it.</summary>
public sealed record QrPerformerIn(
    [property: JsonPropertyName("userId")] Guid UserId,
    [property: JsonPropertyName("name")]   string Name,
    [property: JsonPropertyName("role")]   string Role);
