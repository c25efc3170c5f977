using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ZalveRex.Services;

/// <summary>
/// Thrown when the API answers a request with a non-success status code. Carries the error
/// messages the server put in its JSON body.
/// </summary>
public sealed class ApiRequestException : Exception
{
    /// <summary>
    /// The message is the errors joined one per line, so a caller showing Message shows every
    /// server message.
    /// </summary>
    public ApiRequestException(IReadOnlyList<string> errors)
        : base(string.Join(Environment.NewLine, errors))
    {
        Errors = errors;
    }

    /// <summary>One message of the client's own.</summary>
    public ApiRequestException(string message)
        : this([message])
    {
    }

    public IReadOnlyList<string> Errors { get; }

    /// <summary>Builds an exception from a failed response, reading the API's error body when there is one.</summary>
    public static async Task<ApiRequestException> FromResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken = default)
    {
        var errors = new List<string>();
        try
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // An empty or non-JSON body throws JsonException here, leaving errors empty so the
            // status line is used.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A body of {"errors": {field: [messages]}} yields every message of every field in
            // order; any other shape of the "errors" member falls to the single-string checks.
            if (root.TryGetProperty("errors", out var bag) && bag.ValueKind == JsonValueKind.Object)
            {
                // Each field's value must be an array; a non-array throws
                // InvalidOperationException, which the JsonException catch does not take.
                foreach (var field in bag.EnumerateObject())
                    foreach (var message in field.Value.EnumerateArray())
                        errors.Add(message.GetString() ?? "");
            }
            else
            {
                // Otherwise the first of "error", "message", "detail" or "title" (ProblemDetails, whose title
                // is generic when a detail is given) that is a string.
                foreach (var key in new[] { "error", "message", "detail", "title" })
                {
                    if (root.TryGetProperty(key, out var single) && single.ValueKind == JsonValueKind.String)
                    {
                        errors.Add(single.GetString() ?? "");
                        break;
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Not JSON — fall back to the status line below.
        }

        // Ensures the exception always carries at least one message, e.g. "The server returned 500
        // Internal Server Error."
        if (errors.Count == 0)
            errors.Add($"The server returned {(int)response.StatusCode} {response.ReasonPhrase}.");

        return new ApiRequestException(errors);
    }
}

/// <summary>Role names as the API spells them.</summary>
public static class UserRoles
{
    public const string Admin = "Admin";
    public const string Staff = "Staff";

    /// <summary>This till's business is an alcohol retailer (a bar or a bottle shop).</summary>
    public static bool IsBar { get; set; }

    /// <summary>This till's business is a supermarket.</summary>
    public static bool IsSupermarket { get; set; }

    /// <summary>This till's business is an auto shop.</summary>
    public static bool IsAutoShop { get; set; }

    /// <summary>This till's business is a pharmacy.</summary>
    public static bool IsPharmacy { get; set; }
}

/// <summary>What the server returns for a user and the till reads to know who signed in.</summary>
/// <param name="Position">The named position this user holds, when any.</param>
/// <param name="Permissions">The permission keys their position grants (<see cref="Perms"/>) —
/// what the till reads to decide what features this user has.</param>
/// <param name="ExtraPermissions">Extra grants on top of the position.</param>
/// <param name="MayCollectPayments">Whether this user, as a waiter, collects the money for
/// the orders they serve.</param>
public sealed record UserDto(
    Guid Id,
    string Username,
    string DisplayName,
    string Role,
    bool IsActive,
    IReadOnlyList<Guid> ShopIds,
    DateTimeOffset? LastLoginAt,
    bool MayCollectPayments = false,
    Guid? PositionId = null,
    string? Position = null,
    IReadOnlyList<string>? Permissions = null,
    IReadOnlyList<GrantDto>? ExtraPermissions = null)
{
    public bool IsAdmin => Role == UserRoles.Admin;

    /// <summary>Has this permission key from their position. An Admin always qualifies.</summary>
    public bool Has(string permission) =>
        IsAdmin || (Permissions?.Contains(permission) ?? false);

    /// <summary>This user works a back-office role (their position grants back-office permissions or
    /// an Admin).</summary>
    public bool UsesBackOffice => IsAdmin || Perms.BackOffice.Any(Has);

    /// <summary>Neither sells nor works the back office.</summary>
    public bool IsPhoneOnly => !Has("Sell") && !UsesBackOffice;

    public string RoleText =>
        IsAdmin ? "Administrator" : (Position ?? "No position");

    /// <summary>The running extra grants: the one grant's summary, or how many are running.</summary>
    public string ExtraText
    {
        get
        {
            // Grants that are not running are ignored; with two running the text is "2 running".
            var runningList = (ExtraPermissions ?? []).Where(g => g.IsRunning).ToList();
            if (runningList is null || runningList.Count == 0)
                return "";
            return runningList.Count == 1 ? runningList[0].SummaryText : $"{runningList.Count} running";
        }
    }

    /// <summary>
    /// Shown in the local time zone with the current culture's short date and time pattern.
    /// </summary>
    public string LastLoginText => LastLoginAt?.ToLocalTime().ToString("g") ?? "never";
}

/// <summary>What a sign-in returns: the token to send as a bearer, and the user.</summary>
public sealed record LoginResultDto(string Token, DateTimeOffset ExpiresAt, UserDto User);

/// <summary>Whether any users exist yet.</summary>
public sealed record AuthStatusDto(bool HasUsers);
