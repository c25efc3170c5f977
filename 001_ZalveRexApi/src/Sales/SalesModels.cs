/*
 * Records for phone sign-in: username and password go in; user id, names, rules and an admin flag
 * come back.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace ZalveRex.Api.Sales;

public sealed record PhoneSignInRequest(string Username, string Password);

/// <summary>
/// IsAdmin is false unless the constructor call supplies it.
/// </summary>
public sealed record PhoneSignInResponse(
    Guid UserId,
    string Username,
    string DisplayName,
    PhoneRulesResponse Rules,
    bool IsAdmin = false);
