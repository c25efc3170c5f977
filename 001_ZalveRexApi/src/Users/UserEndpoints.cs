/*
 * Serves the admin-only user management API: listing, creating and updating users and resetting
 * their passwords. Each write handler first gathers every field error into one dictionary and
 * returns them together as a validation problem. Only after that does it touch the stored user.
 * Role and position parsing is shared through ParseRoleAsync. Updates and password resets delete
 * the user's rows in UserSessions, so the changed access takes effect at once.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Users;

public sealed record ResetPasswordRequest(string NewPassword);

public static class UserEndpoints
{
    public static IEndpointRouteBuilder MapUserEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below inherits the "Admin" authorization policy from this group.
        var group = app.MapGroup("/users").RequireAuthorization("Admin");

        group.MapGet("/", GetUsersAsync);
        group.MapPost("/", CreateUserAsync);
        group.MapPut("/{id:guid}", UpdateUserAsync);
        group.MapPost("/{id:guid}/password", ResetPasswordAsync);

        return app;
    }

    private static async Task<IResult> GetUsersAsync(DaltanoDbContext db, CancellationToken ct)
    {
        // Sorting descending on a bool puts active users (true) before inactive ones; each group
        // is then alphabetical by display name.
        var users = await db.Users.AsNoTracking()
            .OrderByDescending(u => u.IsActive)
            .ThenBy(u => u.DisplayName)
            .ToListAsync(ct);

        var access = await StaffAccess.LoadAsync(db, users, ct);
        return Results.Ok(users.Select(u => UserRules.ToResponse(u, access[u.Id])).ToList());
    }

    private static async Task<IResult> CreateUserAsync(SaveUserRequest request, DaltanoDbContext db, CancellationToken ct)
    {
        var errors = new Dictionary<string, string[]>();
        // The username is normalized before the duplicate check below, so that check compares
        // normalized names.
        var username = UserRules.NormalizeUsername(request.Username, errors);
        var displayName = UserRules.DisplayName(request.DisplayName, username, errors);
        var (role, positionId) = await ParseRoleAsync(db, request, errors, ct);
        UserRules.CheckPassword(request.Password, errors, "password");

        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // The uniqueness check runs only after validation passes, so a request with field errors
        // gets a validation problem, not a conflict.
        var nameTaken = await db.Users.AnyAsync(u => u.Username == username, ct);
        if (nameTaken)
        {
            return Results.Conflict(new { error = $"The user name \"{username}\" is already taken." });
        }

        // Administrators get an empty shop list whatever was sent; staff shop ids are
        // de-duplicated.
        var user = new User
        {
            Id = Guid.CreateVersion7(),
            Username = username,
            DisplayName = displayName,
            Role = role,
            PositionId = positionId,
            IsActive = true,
            ShopIds = role == UserRole.Admin
                ? []
                : (request.ShopIds ?? []).Distinct().ToList(),
            PasswordHash = PasswordHasher.Hash(request.Password),
            CreatedAt = DateTimeOffset.UtcNow
        };
        db.Users.Add(user);
        await db.SaveChangesAsync(ct);

        var location = $"/users/{user.Id}";
        return Results.Created(location, await UserRules.ToResponseAsync(db, user, ct));
    }

    private static async Task<IResult> UpdateUserAsync(Guid id, SaveUserRequest request, DaltanoDbContext db, CancellationToken ct)
    {
        var errors = new Dictionary<string, string[]>();
        // Role parsing runs before the user lookup, but an unknown id still returns 404 before any
        // collected errors are reported.
        var (role, positionId) = await ParseRoleAsync(db, request, errors, ct);
        if (request.IsActive is null)
        {
            errors["isActive"] = ["Active flag is required."];
        }

        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == id, ct);
        if (user is null)
        {
            return Results.NotFound(new { error = "User not found." });
        }

        // The display name check gets the stored username, since an update can't change the
        // username.
        var displayName = UserRules.DisplayName(request.DisplayName, user.Username, errors);

        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // Never let the last usable administrator lock themselves out.
        if (user.Role == UserRole.Admin
            && user.IsActive
            && (role != UserRole.Admin || request.IsActive == false))
        {
            var otherAdmins = await db.Users.AnyAsync(
                u => u.Id != id && u.Role == UserRole.Admin && u.IsActive, ct);
            if (!otherAdmins)
            {
                return Results.Conflict(new
                {
                    error = "This is the only active administrator. Make another user an administrator first."
                });
            }
        }

        // This is captured before the fields are overwritten, comparing old and new values. For
        // example, staff moved from one position to another gives true; changing only their shops
        // gives false.
        var ownBranchChanged = user.Role != role || user.PositionId != positionId;

        user.DisplayName = displayName;
        user.Role = role;
        user.PositionId = positionId;
        // The null case was already rejected at the isActive check, so the value is present here.
        user.IsActive = request.IsActive!.Value;
        user.ShopIds = role == UserRole.Admin
            ? []
            : (request.ShopIds ?? []).Distinct().ToList();

        // A changed base access (or a deactivation) ends the sign-ins so nobody
        // keeps working on what they used to be allowed to do.
        if (user.IsActive && ownBranchChanged || !user.IsActive)
        {
            // ExecuteDeleteAsync runs in the database immediately rather than as part of the
            // SaveChangesAsync call that follows.
            await db.UserSessions.Where(s => s.UserId == id).ExecuteDeleteAsync(ct);
        }

        await db.SaveChangesAsync(ct);

        return Results.Ok(await UserRules.ToResponseAsync(db, user, ct));
    }

    private static async Task<IResult> ResetPasswordAsync(Guid id, ResetPasswordRequest request, DaltanoDbContext db, CancellationToken ct)
    {
        var error = new Dictionary<string, string[]>();
        UserRules.CheckPassword(request.NewPassword, error, "newPassword");
        if (error.Count > 0)
        {
            return Results.ValidationProblem(error);
        }

        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == id, ct);
        if (user is null)
        {
            return Results.NotFound(new { error = "User not found." });
        }

        user.PasswordHash = PasswordHasher.Hash(request.NewPassword);
        // A reset also clears the failed-login count and any lockout, so the user can sign in with
        // the new password straight away.
        user.FailedLogins = 0;
        user.LockedUntil = null;

        // Every existing session for the user ends, so old sign-ins can't outlive the password
        // change.
        await db.UserSessions.Where(s => s.UserId == id).ExecuteDeleteAsync(ct);
        await db.SaveChangesAsync(ct);

        return Results.NoContent();
    }

    /// <summary>
    /// The role a save asks for: Administrator, or Staff at one of the business's
    /// positions (a dangling position id is refused).
    /// </summary>
    private static async Task<(UserRole Role, Guid? PositionId)> ParseRoleAsync(
        DaltanoDbContext db, SaveUserRequest request, Dictionary<string, string[]> errors, CancellationToken ct)
    {
        // The match ignores case and surrounding spaces, so " admin " counts as Admin; any other
        // role value is treated as Staff.
        if (string.Equals(request.Role?.Trim(), "Admin", StringComparison.OrdinalIgnoreCase))
        {
            return (UserRole.Admin, null);
        }

        if (request.PositionId is not { } positionId)
        {
            errors["positionId"] = ["Choose the person's position (or Administrator)."];
            // Staff is returned even on error, so the caller's tuple is always filled and the
            // error dictionary decides the outcome.
            return (UserRole.Staff, null);
        }

        if (!await db.StaffPositions.AnyAsync(p => p.Id == positionId, ct))
        {
            errors["positionId"] = ["That position no longer exists. Choose another."];
        }

        // The position id comes back even when it no longer exists; the recorded error stops the
        // caller from saving it.
        return (UserRole.Staff, positionId);
    }
}
