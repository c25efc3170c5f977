/*
 * Declares the immutable request and response records for pairing a phone with a code, saving its
 * name and active flag, and returning its key, number and rules.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ZalveRex.Api.Data;
using ZalveRex.Licensing;

namespace ZalveRex.Api.Sales;

/// <summary>
/// Latitude, Longitude and ShopId are nullable, so a pairing request may leave them out; DeviceId
/// defaults to null when not passed.
/// </summary>
public sealed record PairPhoneRequest(string Code, string Name, double? Latitude, double? Longitude, Guid? ShopId, string? DeviceId = null);
public sealed record SavePhoneRequest(string Name, bool? IsActive);
public sealed record PairPhoneResponse(Guid PhoneId, string Key, int Number, string Name, Guid? ShopId, PhoneRulesResponse Rules);
public sealed record PhonePairingCodeResponse(string Code, DateTimeOffset ExpiresAt);
/// <summary>
/// ShowsTax defaults to false when the rules are built without it.
/// </summary>
public sealed record PhoneRulesResponse(
    bool Enabled,
    int FromMinutes,
    int ToMinutes,
    int RadiusMetres,
    int PriceHours,
    double Latitude,
    double Longitude,
    bool CreditAllowed,
    string BusinessName,
    string ShopName,
    DateTimeOffset ServerTime,
    int UtcOffsetMinutes,
    bool PhoneActive,
    bool ShowsTax = false);
