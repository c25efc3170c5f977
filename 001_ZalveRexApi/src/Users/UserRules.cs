/*
 * Normalizes and validates user-entered account fields, recording problems in a caller-owned
 * dictionary keyed by field name rather than throwing, so callers can return every failure in one
 * validation response. It also turns a stored user plus its loaded access data into the response
 * returned by sign-in and the "who am I" check.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Users;

/// <summary>Validation shared by first-admin and change-password.</summary>
internal static class UserRules
{
    public static string NormalizeUsername(string? value, Dictionary<string, string[]> errors)
    {
        // Sign-in trims and lower-cases the same way before lookup, so "  Alice " is stored as
        // "alice" and can still log in.
        string v = (value ?? "").Trim().ToLowerInvariant();
        if (v.Length == 0)
        {
            errors["username"] = ["User name is required."];
        }
        else if (v.Length > User.UsernameMaxLength)
        {
            errors["username"] = [$"User name must be at most {User.UsernameMaxLength} characters."];
        }
        else if (!v.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_'))
        {
            errors["username"] = ["User name can use letters, digits, '.', '_' and '-' only (no spaces)."];
        }
        // The normalized value is returned even when invalid, so callers must check the errors
        // dictionary before using it.
        return v;
    }

    public static string DisplayName(string? value, string username, Dictionary<string, string[]> errors)
    {
        // A null or blank display name falls back to the normalized user name, e.g. null with
        // "alice" gives "alice".
        string v = string.IsNullOrWhiteSpace(value) ? username : value.Trim();
        if (v.Length > User.DisplayNameMaxLength)
        {
            errors["displayName"] = [$"Name must be at most {User.DisplayNameMaxLength} characters."];
        }
        return v;
    }

    public static void CheckPassword(string? password, Dictionary<string, string[]> errors, string key)
    {
        // Null or empty counts as too short, so the length checks never see null.
        if (string.IsNullOrEmpty(password) || password.Length < User.MinPasswordLength)
        {
            errors[key] = [$"The password must have at least {User.MinPasswordLength} characters."];
        }
        else if (password.Length > User.MaxPasswordLength)
        {
            errors[key] = [$"The password must have at most {User.MaxPasswordLength} characters."];
        }
    }

    /// <summary>
    /// Only Admin maps to "Admin"; any other role shows as "Staff". The payments flag is true when
    /// the permission list contains "StaffAppPayments".
    /// </summary>
    public static UserResponse ToResponse(User u, UserAccess access) => new(
        u.Id, u.Username, u.DisplayName,
        u.Role == UserRole.Admin ? "Admin" : "Staff",
        u.IsActive, u.ShopIds, u.LastLoginAt,
        access.Permissions.Contains("StaffAppPayments"),
        u.PositionId, access.PositionName, access.Permissions, access.Extra);

    /// <summary>Use everywhere a user is read.</summary>
    public static async Task<UserResponse> ToResponseAsync(
        DaltanoDbContext db, User u, CancellationToken ct) =>
        ToResponse(u, await StaffAccess.LoadAsync(db, u, ct));
}
