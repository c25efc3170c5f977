using System;
using System.Collections.Generic;

namespace ZalveRex.Licensing;

/// <summary>
/// Body of a DJ request status update; the record sets no limits on which status strings are
/// allowed.
/// </summary>
public sealed record QrDjStatusRequest(string Status);

/// <summary>
/// Records who collected a DJ request at pickup, held as free text rather than an id.
/// </summary>
public sealed record QrDjCollectedRequest(string By);

/// <summary>
/// A giveaway item that promotions reference by Id through GiveawayItems.
/// </summary>
public sealed record QrGiveawayItem(Guid Id, string Name);

/// <summary>
/// A venue promotion advertised on the public customer page.
///
/// Optional recurrence: <c>RepeatDays</c> together with
/// <c>StartTime</c>/<c>EndTime</c> (HH:mm), with <c>StartsAt</c>/<c>EndsAt</c>
/// as the window.
///
/// Optional giveaways: <c>GiveawayCount</c> and <c>GiveawayItems</c>, the
/// latter referencing items by id.
/// </summary>
public sealed record QrPromoIn(
    string? Title,
    string Detail,
    DateTimeOffset? StartsAt,
    DateTimeOffset? EndsAt,
    int? RepeatDays = null,
    string? StartTime = null,
    string? EndTime = null,
    int? UtcOffsetMinutes = null,
    int? GiveawayCount = null,
    IReadOnlyList<Guid>? GiveawayItems = null,
    IReadOnlyList<QrPerformerIn>? Performers = null);
