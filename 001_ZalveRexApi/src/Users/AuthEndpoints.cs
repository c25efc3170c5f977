using System.Linq;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Users;

/// <summary>Create the first admin — only works while there are no users.</summary>
public sealed record CreateFirstAdminRequest(string Username, string DisplayName, string Password);

/// <summary>Change your own password.</summary>
public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);

public static class AuthEndpoints
{
    private const int MaxFailedLogins = 5;

    public static IEndpointRouteBuilder MapAuthEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/auth");

        // Status and first-admin must stay anonymous because no account exists yet on a new
        // install. The "login" limiter policy name must match a registered rate-limiting policy.
        group.MapGet("/status", GetStatusAsync).AllowAnonymous();
        group.MapPost("/first-admin", CreateFirstAdminAsync).AllowAnonymous();
        group.MapPost("/login", LoginAsync).AllowAnonymous()
            .RequireRateLimiting("login");
        group.MapPost("/logout", LogoutAsync);
        group.MapGet("/me", GetMeAsync);
        group.MapPost("/change-password", ChangePasswordAsync);

        return app;
    }

    /// <summary>
    /// Opening screen check: does the PC already have a user?
    /// No user exists yet → the app shows "create your admin".
    /// </summary>
    private static async Task<IResult> GetStatusAsync(DaltanoDbContext db, CancellationToken ct)
    {
        bool anyUser = await db.Users.AnyAsync(ct);
        return Results.Ok(new AuthStatusResponse(anyUser));
    }

    /// <summary>
    /// Create the FIRST admin.
    /// Runs only while no user exists; a lock stops two PCs from racing.
    /// </summary>
    private static async Task<IResult> CreateFirstAdminAsync(
        CreateFirstAdminRequest request,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        var errors = new Dictionary<string, string[]>();
        string username = UserRules.NormalizeUsername(request.Username, errors);
        string displayName = UserRules.DisplayName(request.DisplayName, username, errors);
        UserRules.CheckPassword(request.Password, errors, "password");
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // Serializable stops two PCs from creating the first admin at the same time.
        using var tx = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);

        // The check runs inside the serializable transaction. If two first-admin requests overlap,
        // one fails at save or commit instead of both inserting an admin.
        bool anyUser = await db.Users.AnyAsync(ct);
        if (anyUser)
        {
            return Results.Conflict(new ApiProblem<string>(
                "An administrator already exists. Sign in instead."));
        }

        var admin = new User
        {
            Id = Guid.CreateVersion7(),
            Username = username,
            DisplayName = displayName,
            PasswordHash = PasswordHasher.Hash(request.Password),
            Role = UserRole.Admin,
            IsActive = true,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        db.Users.Add(admin);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        return Results.Ok(new AuthStatusResponse(true));
    }

    /// <summary>
    /// Sign in. Always answers "wrong, whatever the reason" when anything fails,
    /// so a wrong user name looks the same as a wrong password.
    /// </summary>
    private static async Task<IResult> LoginAsync(
        LoginRequest request,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        // Normalised the same way as NormalizeUsername (trim, lower-case), so "  Anna " finds the
        // stored "anna".
        string username = (request.Username ?? "").Trim().ToLowerInvariant();
        string password = request.Password ?? "";
        var invalid = Results.Json(
            new ApiProblem<string>("Wrong user name or password."), statusCode: 401);

        if (username.Length == 0 || password.Length == 0) return invalid;

        var user = await db.Users.FirstOrDefaultAsync(u => u.Username == username, ct);
        var now = DateTimeOffset.UtcNow;

        // Do the same amount of work whether or not the user exists, so the
        // reply speed can never tell an attacker a user name is real.
        if (user is null)
        {
            PasswordHasher.Verify(password, PasswordHasher.Hash("not-a-user"));
            return invalid;
        }

        // The lock is checked before the password. While it holds, even the right password is
        // refused and wrong ones are not counted. Example: 4 min 10 s left shows "5 minute(s)".
        if (user.LockedUntil is { } until && until > now)
        {
            int minutes = (int)Math.Ceiling((until - now).TotalMinutes);
            return Results.Json(
                new ApiProblem<string>($"Too many wrong passwords. Try again in {Math.Max(1, minutes)} minute(s)."),
                statusCode: 401);
        }

        // Deactivated users are checked only after a correct password. Their wrong passwords still
        // count towards the lock.
        if (!PasswordHasher.Verify(password, user.PasswordHash))
        {
            user.FailedLogins++;
            // On the 5th wrong password in a row the user is locked for LockTime. The counter
            // restarts at 0, so after the lock ends there are five more tries.
            if (user.FailedLogins >= MaxFailedLogins)
            {
                user.LockedUntil = now + LockTime;
                user.FailedLogins = 0;
            }
            await db.SaveChangesAsync(ct);
            return invalid;
        }

        if (!user.IsActive)
        {
            return Results.Json(
                new ApiProblem<string>("This user has been deactivated. Ask an administrator."),
                statusCode: 401);
        }

        // A successful sign-in clears both the counter and any expired lock.
        user.FailedLogins = 0;
        user.LockedUntil = null;
        user.LastLoginAt = now;

        var (token, hash) = PasswordHasher.NewToken();
        var session = new UserSession
        {
            Id = Guid.CreateVersion7(),
            UserId = user.Id,
            TokenHash = hash,
            CreatedAt = now,
            ExpiresAt = now + TokenAuthenticationHandler.SessionLifetime,
        };
        db.UserSessions.Add(session);

        // Old dead sessions are tidied on each sign-in — keeps the table small
        // without a background job.
        await db.UserSessions
            .Where(s => s.ExpiresAt < now.AddDays(-7))
            .ExecuteDeleteAsync(ct);

        await db.SaveChangesAsync(ct);

        return Results.Ok(new LoginResponse(
            token, session.ExpiresAt, await UserRules.ToResponseAsync(db, user, ct)));
    }

    /// <summary>Sign out now — this session can no longer be used.</summary>
    private static async Task<IResult> LogoutAsync(HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        string? sid = http.User.FindFirst("daltano:session")?.Value;
        // A missing or unreadable session claim deletes nothing and still answers 204. Calling
        // logout twice is harmless.
        if (Guid.TryParse(sid, out var sessionId))
        {
            await db.UserSessions.Where(s => s.Id == sessionId).ExecuteDeleteAsync(ct);
        }
        return Results.NoContent();
    }

    /// <summary>Who am I — confirms the saved session is still good.</summary>
    private static async Task<IResult> GetMeAsync(HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        var id = CurrentUser.Id(http);
        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id, ct);
        // A user removed after the session was issued gets 401, not 404.
        return user is null ? Results.Unauthorized()
            : Results.Ok(await UserRules.ToResponseAsync(db, user, ct));
    }

    /// <summary>A signed-in user changes their own password.</summary>
    private static async Task<IResult> ChangePasswordAsync(
        ChangePasswordRequest request,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        var id = CurrentUser.Id(http);
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == id, ct);
        if (user is null) return Results.Unauthorized();

        // The current password is checked before the new-password rules. A null current password
        // is treated as empty, so it never matches.
        if (!PasswordHasher.Verify(request.CurrentPassword ?? "", user.PasswordHash))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["currentPassword"] = ["The current password is not right."],
            });
        }

        var errors = new Dictionary<string, string[]>();
        UserRules.CheckPassword(request.NewPassword, errors, "newPassword");
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        user.PasswordHash = PasswordHasher.Hash(request.NewPassword);
        await db.SaveChangesAsync(ct);
        return Results.NoContent();
    }

    /// <summary>
    /// Lock length used with MaxFailedLogins: five wrong passwords block sign-in for 5 minutes.
    /// </summary>
    private static readonly TimeSpan LockTime = TimeSpan.FromMinutes(5);
}
