/*
 * Defines immutable records carrying DJ request entries and the DJ's current state, each property
 * pinned to a fixed camelCase JSON name through System.Text.Json attributes. The state record
 * holds the list of request records. Optional trailing parameters have defaults, so callers that
 * omit them get a bill payment, an at-booth presence and a ten-minute presence window.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalveRex.Services;

// Plain-data DTOs for the QR DJ request screen.
public sealed record QrDjRequestDto(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("song")] string Song,
    [property: JsonPropertyName("artist")] string Artist,
    [property: JsonPropertyName("shoutout")] string Shoutout,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("place")] string Place,
    [property: JsonPropertyName("amount")] decimal Amount,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("collected")] bool Collected,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt,
    [property: JsonPropertyName("collectedBy")] string CollectedBy,
    [property: JsonPropertyName("pay")] string Pay = "Bill",
    [property: JsonPropertyName("customer")] string? Customer = null,
    [property: JsonPropertyName("orderNumber")] int? OrderNumber = null,
    [property: JsonPropertyName("forUserId")] Guid? ForUserId = null,
    [property: JsonPropertyName("forName")] string? ForName = null,
    [property: JsonPropertyName("djUserId")] Guid? DjUserId = null,
    [property: JsonPropertyName("djName")] string? DjName = null)
{
    // True when the payment is taken directly rather than put on a bill.
    public bool IsDirect => Pay == "Direct";
}

/// <summary>
/// Record equality compares Requests by list reference, not by contents, so two states with
/// equal-looking request lists differ unless they share one list instance. The list itself stays
/// mutable inside the record.
/// </summary>
public sealed record QrDjStateDto(
    [property: JsonPropertyName("on")] bool On,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("userId")] Guid? UserId,
    [property: JsonPropertyName("requests")] List<QrDjRequestDto> Requests,
    [property: JsonPropertyName("mobileMoney")] string? MobileMoney = null,
    [property: JsonPropertyName("seenAt")] DateTimeOffset? SeenAt = null,
    [property: JsonPropertyName("presence")] string Presence = "Here",
    [property: JsonPropertyName("backAt")] DateTimeOffset? BackAt = null,
    [property: JsonPropertyName("presenceMinutes")] int PresenceMinutes = 10)
{
    /// <summary>
    /// Uses case-sensitive ordinal string equality, so "here" or " Here" gives false, like any
    /// other Presence value.
    /// </summary>
    public bool AtBooth => Presence == "Here";
}
