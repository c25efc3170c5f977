/*
 * Immutable records shape a DJ request feature: a single request with its song, shoutout, amount
 * and collection status; an overall state bundling on/off, DJ identity, presence and the request
 * list; and a settings shape whose optional fields are all nullable.
 */
namespace ZalveRex.Licensing;

using System;
using System.Collections.Generic;

public sealed record QrDjRequestOut(
    Guid Id,
    string Kind,
    string Song,
    string Artist,
    string Shoutout,
    string Name,
    string Place,
    decimal Amount,
    string Status,
    bool Collected,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string? CollectedBy = null,
    string Pay = "Bill",
    string? Customer = null,
    int? OrderNumber = null,
    Guid? ForUserId = null,
    string? ForName = null,
    Guid? DjUserId = null,
    string? DjName = null);

public sealed record QrDjState(
    bool On,
    string? Name,
    Guid? UserId,
    IReadOnlyList<QrDjRequestOut> Requests,
    string? MobileMoney = null,
    DateTimeOffset? SeenAt = null,
    string Presence = "Here",
    DateTimeOffset? BackAt = null,
    int PresenceMinutes = 10);

/// <summary>
/// PresenceMinutes defaults to null here, while QrDjState defaults it to 10.
/// </summary>
public sealed record QrDjSettings(
    bool On,
    string? Name,
    Guid? UserId,
    string? MobileMoney = null,
    int? BackInMinutes = null,
    int? PresenceMinutes = null);
