/*
 * Serves admin-only HTTP endpoints that list, create, rename and delete staff positions with their
 * permission sets, and that add, list and remove time-limited permission grants for one user.
 * Requested permission keys go through AllowedAsync, which cleans them and keeps only those the
 * business edition offers. Position names must be unique regardless of case, and a position cannot
 * be deleted while anyone holds it. Adding or removing a grant clears that user's sessions, so the
 * changed rights apply at their next sign-in.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Business;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Users;

// The threads a position has and who holds it, for the Positions page.
public static class PositionEndpoints
{
    // About three months: a cleaner's shift covered, not an indefinite
    // change to what someone may do.
    const int MaxGrantHours = 24 * 92;

    public static IEndpointRouteBuilder MapPositionEndpoints(this IEndpointRouteBuilder app)
    {
        var roles = app.MapGroup("/positions").RequireAuthorization("Admin");
        roles.MapGet("/", GetPositionsAsync);
        roles.MapGet("/permissions", GetPermissionsAsync);
        // POST passes a null id, which makes SaveAsync create a position; PUT passes the route id,
        // so SaveAsync edits that position.
        roles.MapPost("/", (SavePositionRequest r, DaltanoDbContext db, CancellationToken ct) => SaveAsync(null, r, db, ct));
        roles.MapPut("/{id:guid}", (Guid id, SavePositionRequest r, DaltanoDbContext db, CancellationToken ct) => SaveAsync(id, r, db, ct));
        roles.MapDelete("/{id:guid}", DeleteAsync);

        // Short-term permission grants for one person.
        var grants = app.MapGroup("/users/{userId:guid}/grants").RequireAuthorization("Admin");
        grants.MapGet("/", GetGrantsAsync);
        grants.MapPost("/", GrantAsync);
        grants.MapDelete("/{grantId:guid}", RemoveGrantAsync);
        return app;
    }

    static async Task<IResult> GetPositionsAsync(DaltanoDbContext db, CancellationToken ct)
    {
	        var positions = await db.StaffPositions.AsNoTracking().OrderBy(p => p.SortOrder).ThenBy(p => p.Name).ToListAsync(ct);
	        // Counts holders per position in a separate grouped query. GetValueOrDefault below
	        // gives 0 for positions nobody holds.
	        var counts = await db.Users.Where(u => u.PositionId != null)
	            .GroupBy(u => u.PositionId!.Value)
	            .Select(g => new { PositionId = g.Key, Count = g.Count() })
	            .ToDictionaryAsync(x => x.PositionId, x => x.Count, ct);
	        return Results.Ok(positions.Select(p => ToResponse(p, counts.GetValueOrDefault(p.Id))).ToList());
    }

    // What a position may be given, with a plain sentence for each.  Filtered
    // by the edition.
    static async Task<IResult> GetPermissionsAsync(DaltanoDbContext db, CancellationToken ct)
    {
        var settings = await BusinessSettings.GetAsync(db, ct);
        return Results.Ok(Permissions.For(settings?.BusinessType)
            .Select(p => new PermissionInfoResponse(p.Key, p.Group, p.Name, p.Description)).ToList());
    }

    static async Task<IResult> SaveAsync(Guid? id, SavePositionRequest request, DaltanoDbContext db, CancellationToken ct)
    {
        var errors = new Dictionary<string, string[]>();
        // A missing name becomes empty after trimming and fails the check below.
        var name = (request.Name ?? "").Trim();
        // Only permissions that mean something on this edition, so nothing
        // dangles that no code checks.
        var allowed = await AllowedAsync(db, request.Permissions, ct);

        // Name and permission errors are gathered first, so both come back in one validation
        // response.
        if (name.Length == 0) errors["name"] = ["Give the position a name, e.g. Bartender."];
        else if (name.Length > StaffPosition.NameMaxLength) errors["name"] = [$"At most {StaffPosition.NameMaxLength} characters."];
        // This can be empty even when keys were sent, if none of them exist on this edition.
        if (allowed.Count == 0) errors["permissions"] = ["Tick at least one thing this position may do."];
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        var lower = name.ToLower();
        // Compares lowercased names, so "bar" clashes with "Bar". The p.Id != id test lets a
        // position keep its own name on edit; when id is null it matches every row.
        if (await db.StaffPositions.AnyAsync(p => p.Id != id && p.Name.ToLower() == lower, ct))
            return Results.Conflict(new { error = $"There is already a position called \"{name}\"." });

        StaffPosition position;
        if (id is null)
        {
            // New positions sort last. The int? cast lets MaxAsync return null on an empty table,
            // so the first position gets -1 + 1 = 0.
            var last = await db.StaffPositions.MaxAsync(p => (int?)p.SortOrder, ct) ?? -1;
            position = new StaffPosition { Id = Guid.CreateVersion7(), SortOrder = last + 1, CreatedAt = DateTimeOffset.UtcNow };
            db.StaffPositions.Add(position);
        }
        else
        {
            position = await db.StaffPositions.FirstOrDefaultAsync(p => p.Id == id, ct);
            if (position is null) return Results.NotFound(new { error = "Position not found." });
        }
        position.Name = name;
        position.Permissions = allowed;
        await db.SaveChangesAsync(ct);
        // Counted after saving; a newly created position always reports 0 holders.
        var users = await db.Users.CountAsync(u => u.PositionId == position.Id, ct);
        return id is null
            ? Results.Created($"/positions/{position.Id}", ToResponse(position, users))
            : Results.Ok(ToResponse(position, users));
    }

    static async Task<IResult> DeleteAsync(Guid id, DaltanoDbContext db, CancellationToken ct)
    {
        var position = await db.StaffPositions.FirstOrDefaultAsync(p => p.Id == id, ct);
        // Deleting an id that does not exist still returns 204, so repeating a delete is harmless.
        if (position is null) return Results.NoContent();

        // Deletion is refused while anyone holds the position, with a one-person and a many-people
        // wording.
        var using_ = await db.Users.CountAsync(u => u.PositionId == id, ct);
        if (using_ > 0)
            return Results.Conflict(new
            {
                error = using_ == 1
                    ? $"One person holds \"{position.Name}\". Give them another position first (Users)."
                    : $"{using_} people hold \"{position.Name}\". Give them another position first (Users).",
            });

        db.StaffPositions.Remove(position);
        await db.SaveChangesAsync(ct);
        return Results.NoContent();
    }

    /// <summary>
    /// Stored permissions pass through Permissions.Clean again before they are returned.
    /// </summary>
    static PositionResponse ToResponse(StaffPosition p, int users) =>
        new(p.Id, p.Name, Permissions.Clean(p.Permissions), p.SortOrder, users);

    static async Task<List<string>> AllowedAsync(
        DaltanoDbContext db,
        IEnumerable<string>? keys,
        CancellationToken ct)
    {
        var settings = await BusinessSettings.GetAsync(db, ct);
        var allowed = Permissions.For(settings?.BusinessType).Select(p => p.Key).ToHashSet();
        // Keys are cleaned and then kept only if this edition defines them. Unknown keys are
        // dropped silently rather than reported.
        return Permissions.Clean(keys).Where(allowed.Contains).ToList();
    }

    // Live and recently ended grants, newest first.
    static async Task<IResult> GetGrantsAsync(Guid userId, DaltanoDbContext db, CancellationToken ct)
    {
        // Returns the 30 newest grants, whatever their state, whether removed, expired or live.
        var grants = await db.PermissionGrants.AsNoTracking()
            .Where(g => g.UserId == userId)
            .OrderByDescending(g => g.CreatedAt)
            .Take(30)
            .ToListAsync(ct);
        // Looks up the granters' names in one call, not one call per grant.
        var names = await StaffAccess.NamesAsync(
            db,
            grants.Select(g => g.GrantedByUserId),
            ct);
        return Results.Ok(grants.Select(g => StaffAccess.ToResponse(g, names)).ToList());
    }

    static async Task<IResult> GrantAsync(
        Guid userId,
        GrantPermissionsRequest request,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        // Someone already entitled to everything does not need a grant, and
        // an inactive user cannot be given one at all.
        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user is null) return Results.NotFound(new { error = "User not found." });
        if (user.Role == UserRole.Admin)
            return Results.Conflict(new { error = $"{user.DisplayName} is an administrator and may already do everything." });
        if (!user.IsActive)
            return Results.Conflict(new { error = $"{user.DisplayName} is not active. Make them active first." });

        var errors = new Dictionary<string, string[]>();

        var allowed = await AllowedAsync(db, request.Permissions, ct);
        if (allowed.Count == 0) errors["permissions"] = ["Tick what they may do."];

        var now = DateTimeOffset.UtcNow;
        DateTimeOffset? expires = null;
        // Hours wins when both Hours and Until are sent. With neither, expires stays null and the
        // grant runs until removed. Example: Hours = 8 at 10:00 UTC expires at 18:00 UTC. The cap
        // is 24 * 92 = 2208 hours.
        if (request.Hours is { } hours)
        {
            if (hours < 1 || hours > MaxGrantHours)
                errors["hours"] = ["Choose between 1 hour and about 3 months."];
            else expires = now.AddHours(hours);
        }
        else if (request.Until is { } until)
        {
            // Until must fall after now and no later than now plus 2208 hours.
            if (until <= now) errors["until"] = ["The end must be in the future."];
            else if (until > now.AddHours(MaxGrantHours)) errors["until"] = ["At most about 3 months; or choose \"until removed\"."];
            else expires = until;
        }

	        // Label and reason are cut to length, not rejected, so they never add validation
	        // errors.
	        var label = Clip(request.Label, PermissionGrant.LabelMaxLength);
	        var reason = Clip(request.Reason, PermissionGrant.ReasonMaxLength);

	        if (errors.Count > 0) return Results.ValidationProblem(errors);

	        // The grant records who made it. The .Value on the current user id throws if no id is
	        // found.
	        var grant = new PermissionGrant
        {
            Id = Guid.CreateVersion7(),
            UserId = userId,
            Permissions = allowed,
            Label = label,
            Reason = reason,
            ExpiresAt = expires,
            GrantedByUserId = CurrentUser.Id(http)!.Value,
            CreatedAt = now,
        };
        db.PermissionGrants.Add(grant);
        // Sessions are cleared only after the grant is saved. If saving fails, the user stays
        // signed in unchanged.
        await db.SaveChangesAsync(ct);

        // They sign in again when they next use the till, and the grant
        // appears in their working set there - the till does not reach back
        // to this server for every task - not mid-handover as a denial on
        // screen.
        await db.UserSessions.Where(s => s.UserId == userId).ExecuteDeleteAsync(ct);

        // Only the granter's name is needed to build this one response.
        var names = await StaffAccess.NamesAsync(db, [grant.GrantedByUserId], ct);
        return Results.Ok(StaffAccess.ToResponse(grant, names));
    }

    static async Task<IResult> RemoveGrantAsync(
        Guid userId,
        Guid grantId,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        var grant = await db.PermissionGrants
            .FirstOrDefaultAsync(g => g.Id == grantId && g.UserId == userId, ct);
        // A missing grant, or one already removed, returns 204. The first removal's time and
        // remover are never overwritten.
        if (grant is null || grant.RemovedAt is not null) return Results.NoContent();

        // Removal is a soft mark: the row stays, with when and by whom it was removed.
        grant.RemovedAt = DateTimeOffset.UtcNow;
        grant.RemovedByUserId = CurrentUser.Id(http);
        await db.SaveChangesAsync(ct);
        // As with granting, clearing sessions makes the narrower rights take effect at the user's
        // next sign-in.
        await db.UserSessions.Where(s => s.UserId == userId).ExecuteDeleteAsync(ct);
        return Results.NoContent();
    }

    static string? Clip(string? value, int max)
    {
        // Null or whitespace-only input gives null. Otherwise the text is trimmed and cut to max.
        // Example: "  Late cover " with max 5 gives "Late ", and its trailing space is not trimmed
        // again.
        var trimmed = (value ?? "").Trim();
        return trimmed.Length == 0 ? null : (trimmed.Length <= max ? trimmed : trimmed[..max]);
    }
}
