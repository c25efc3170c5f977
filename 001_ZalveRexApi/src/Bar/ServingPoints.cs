/*
 * Maps serving points, each user's chosen point and per-order staff records to tables, and exposes
 * the bar floor endpoints. GetFloorAsync builds one snapshot of points, the caller's point, floor
 * limits, present bartenders and waiters with their open-order counts, and, for admins, the staff
 * list; the update endpoints save and then return that same snapshot. MyPointAsync and
 * WhoIsHereAsync share one rule: a single active point belongs to everyone, otherwise a stored
 * choice counts only while its point is active. WaiterMayTakeAsync combines the order limit, the
 * present waiters and OnTheGoAsync to decide whether a waiter should leave an order to someone
 * else.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Business;
using ZalveRex.Api.Data;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Bar;

/// The bar's serving points, where the staff stand at them, and the floor
/// settings that go with them.
public static class ServingPoints
{
    public static void Configure(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ServingPoint>(point =>
        {
            point.ToTable("bar_serving_points");
            point.HasKey(p => p.Id);
            point.Property(p => p.Name).HasMaxLength(ServingPoint.NameMaxLength).IsRequired();
        });

        modelBuilder.Entity<StaffPoint>(staff =>
        {
            staff.ToTable("bar_staff_points");
            // Keying by UserId allows one stored point per user, so SetMyPointAsync overwrites
            // that row instead of adding another.
            staff.HasKey(s => s.UserId);
            // Deleting a serving point removes every staff row that chose it, so no user is left
            // pointing at a missing point.
            staff.HasOne<ServingPoint>().WithMany().HasForeignKey(s => s.ServingPointId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<QrOrderStaff>(order =>
        {
            order.ToTable("bar_qr_order_staff");
            order.HasKey(o => o.OrderId);
            // OrderId values are set by whoever inserts the row; the database never generates
            // them.
            order.Property(o => o.OrderId).ValueGeneratedNever();
            // These indexes match the filters used here: waiter, done state and TakenAt in
            // OnTheGoAsync, and TabId in HandToAsync.
            order.HasIndex(o => new { o.WaiterUserId, o.DoneAt });
            order.HasIndex(o => o.TakenAt);
            order.HasIndex(o => o.TabId);
            order.Property(o => o.MoreDrinksFrom).HasMaxLength(QrOrderStaff.MoreDrinksMaxLength);
        });
    }

    /// <summary>
    /// Settings, mobile-money and point edits need the Admin policy. POST and PUT on points share
    /// SavePointAsync, where a null id means create.
    /// </summary>
    public static void Map(RouteGroupBuilder bar)
    {
        bar.MapGet("/floor", GetFloorAsync);
        bar.MapPut("/floor/me", SetMyPointAsync);
        bar.MapPut("/floor/settings", SaveSettingsAsync).RequireAuthorization("Admin");
        bar.MapPut("/floor/own-number", SetOwnNumberAsync).RequireAuthorization("Admin");
        bar.MapGet("/floor/hand-to", HandToAsync);
        bar.MapPost("/floor/points", (SavePointRequest r, DaltanoDbContext db, CancellationToken ct)
            => SavePointAsync(null, r, db, ct))
            .RequireAuthorization("Admin");
        bar.MapPut("/floor/points/{id:guid}", (Guid id, SavePointRequest r, DaltanoDbContext db, CancellationToken ct)
            => SavePointAsync(id, r, db, ct))
            .RequireAuthorization("Admin");
    }

    /// Whether this person may rearrange the point map. Admins always may; the
    /// permission exists so a manager who is not an admin account still can.
    public static bool ManagesFloor(HttpContext http)
        => CurrentUser.IsAdmin(http) || CurrentUser.Has(http, "ManageFloor");

    private static async Task<IResult> GetFloorAsync(
        HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        var points = await db.ServingPoints.AsNoTracking()
            .OrderBy(p => p.SortOrder).ThenBy(p => p.Name)
            .ToListAsync(ct);
        var settings = await db.BusinessSettings.AsNoTracking().FirstOrDefaultAsync(ct);

        Guid? me = CurrentUser.Id(http);
        // A request with no user id gets no point rather than an error.
        Guid? myPoint = me is { } id ? await MyPointAsync(db, id, ct) : null;

        // The points already loaded are passed in so WhoIsHereAsync does not read them a second
        // time.
        var (bartenders, waiters) = await WhoIsHereAsync(db, points, ct);

        bool ownNumber = me is { } self
            && await db.Users.AnyAsync(u => u.Id == self && u.OwnMobileMoney, ct);

        // Only admins get the full staff list.
        List<FloorStaff>? staff = CurrentUser.IsAdmin(http)
            ? await db.Users.AsNoTracking().Where(u => u.IsActive && u.Role != UserRole.Admin)
                .OrderBy(u => u.DisplayName)
                .Select(u => new FloorStaff(u.Id, u.DisplayName, u.OwnMobileMoney))
                .ToListAsync(ct)
            : null;

        // Without a business settings row the snapshot falls back to a limit of 3 orders and 5
        // handover minutes, the same limit WaiterMayTakeAsync assumes.
        return TypedResults.Ok(new FloorResponse(
            points.Select(p => new ServingPointResponse(p.Id, p.Name, p.IsActive, p.SortOrder)).ToList(),
            myPoint,
            settings?.WaiterOrderLimit ?? 3,
            settings?.HandoverMinutes ?? 5,
            bartenders,
            waiters,
            ownNumber,
            staff));
    }

    /// The serving point a person stands at: the only active point when there
    /// is just one, otherwise their chosen point while it is still active.
    public static async Task<Guid?> MyPointAsync(
        DaltanoDbContext db, Guid userId, CancellationToken ct)
    {
        // Example: with only A active, A is returned whatever the user stored; with A and B
        // active, a stored B gives B, while a stored C that is inactive gives null.
        List<Guid> active = await db.ServingPoints.AsNoTracking().Where(p => p.IsActive)
            .Select(p => p.Id).ToListAsync(ct);
        if (active.Count == 1) return active[0];

        Guid? sp = await db.StaffPoints.AsNoTracking().Where(s => s.UserId == userId)
            .Select(s => (Guid?)s.ServingPointId).FirstOrDefaultAsync(ct);
        return sp is { } point && active.Contains(point) ? point : null;
    }

    public static async Task<(List<FloorPerson> Bartenders, List<FloorPerson> Waiters)>
        WhoIsHereAsync(
            DaltanoDbContext db, List<ServingPoint>? points, CancellationToken ct)
    {
        // A null list means the caller has no points at hand, so all points are loaded, inactive
        // ones included, and filtered below.
        points ??= await db.ServingPoints.AsNoTracking().ToListAsync(ct);
        // Only users in this presence list are considered, and they are further limited to active
        // accounts.
        IReadOnlyList<Guid> here = StaffPresence.Here();
        List<User> users = await db.Users.AsNoTracking()
            .Where(u => u.IsActive && here.Contains(u.Id))
            .OrderBy(u => u.DisplayName)
            .ToListAsync(ct);
        Dictionary<Guid, Guid> staffPoints = await db.StaffPoints.AsNoTracking()
            .Where(s => here.Contains(s.UserId))
            .ToDictionaryAsync(s => s.UserId, s => s.ServingPointId, ct);
        var onTheGo = await OnTheGoAsync(db, here, ct);

        List<ServingPoint> activePoints = points.Where(p => p.IsActive).ToList();
        var bartenders = new List<FloorPerson>();
        var waiters = new List<FloorPerson>();
        foreach (User u in users)
        {
            // Permissions are looked up with one awaited call per present user.
            var perms = await StaffAccess.PermissionsOfAsync(db, u, ct);
            // Admins count as bartenders whatever their permissions, and someone with both Sell
            // and StaffAppOrders appears only as a bartender.
            bool bartends = u.Role == UserRole.Admin || perms.Contains("Sell");
            if (bartends)
            {
                // This applies the MyPointAsync rule in memory, using the staff points already
                // read for everyone present.
                Guid? pointId = activePoints.Count == 1
                    ? activePoints[0].Id
                    : staffPoints.TryGetValue(u.Id, out var spid)
                        && activePoints.Any(a => a.Id == spid) ? spid : null;
                bartenders.Add(new FloorPerson(u.Id, u.DisplayName, pointId,
                    activePoints.FirstOrDefault(a => a.Id == pointId)?.Name,
                    onTheGo.GetValueOrDefault(u.Id)));
            }
            else if (perms.Contains("StaffAppOrders"))
                waiters.Add(new FloorPerson(u.Id, u.DisplayName, null, null,
                    onTheGo.GetValueOrDefault(u.Id)));
        }

        return (bartenders, waiters);
    }

    /// Each waiter's unfinished orders taken in the last twelve hours.
    public static async Task<Dictionary<Guid, int>> OnTheGoAsync(
        DaltanoDbContext db, IReadOnlyCollection<Guid> userIds, CancellationToken ct)
    {
        // Unfinished orders taken more than twelve hours ago no longer count against anyone.
        DateTimeOffset since = DateTimeOffset.UtcNow.AddHours(-12);
        // Users with no matching orders are absent from the result, so callers read counts with
        // GetValueOrDefault to get 0.
        return await db.QrOrderStaff.AsNoTracking()
            .Where(o => o.WaiterUserId != null
                && userIds.Contains(o.WaiterUserId.Value)
                && o.DoneAt == null
                && o.TakenAt >= since)
            .GroupBy(o => o.WaiterUserId!.Value)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.Key, g => g.Count, ct);
    }

    /// The message a waiter gets when they are at their limit and another
    /// waiter here has fewer orders on the go, or null when they may take it.
    public static async Task<string?> WaiterMayTakeAsync(
        DaltanoDbContext db, Guid waiterId, CancellationToken ct)
    {
        var settings = await db.BusinessSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        int limit = settings?.WaiterOrderLimit ?? 3;
        // A limit of 0 turns the check off.
        if (limit <= 0) return null;

        var (_, waiters) = await WhoIsHereAsync(db, null, ct);
        // The waiter's own count is read directly, so it is found even if they are missing from
        // the present list.
        var onTheGo = await OnTheGoAsync(db, [waiterId], ct);
        int mine = onTheGo.GetValueOrDefault(waiterId);
        // Example: with a limit of 3, a waiter holding 2 may take it, while one holding 3 goes on
        // to the comparison below.
        if (mine < limit) return null;

        // Only a colleague with strictly fewer orders is offered. Example: holding 3, with others
        // at 3 and 1, the one at 1 is named; if all others hold 3 or more, null is returned and
        // the waiter may take it despite the limit.
        var other = waiters
            .Where(w => w.Id != waiterId && w.OnTheGo < mine)
            .OrderBy(w => w.OnTheGo)
            .FirstOrDefault();
        if (other is null) return null;

        // A colleague with no orders is described as having "nothing" on the go.
        return $"You have {mine} orders on the go (the limit is {limit}). Serve one first, "
            + $"or let {other.Name} take it ({(other.OnTheGo == 0 ? "nothing" : other.OnTheGo.ToString())} "
            + $"on the go).";
    }

    private static async Task<IResult> SetMyPointAsync(
        MyPointRequest request, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        if (CurrentUser.Id(http) is not { } me)
            return TypedResults.Unauthorized();
        // A missing id or a point that is unknown or inactive is rejected before anything is
        // written.
        if (request.PointId is not { } pointId
            || !await db.ServingPoints.AnyAsync(p => p.Id == pointId && p.IsActive, ct))
            return TypedResults.BadRequest(new { error = "Choose a serving point." });

        StaffPoint? row = await db.StaffPoints.FirstOrDefaultAsync(s => s.UserId == me, ct);
        // The row is created on first use; either way the point and its Since time are set again.
        row ??= db.StaffPoints.Add(new StaffPoint { UserId = me }).Entity;
        row.ServingPointId = pointId;
        // Since is reset to now on every save, even when the same point is chosen again.
        row.Since = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);

        return await GetFloorAsync(http, db, ct);
    }

    /// Sets whether a person takes mobile money on their own number.
    private static async Task<IResult> SetOwnNumberAsync(
        OwnNumberRequest request, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        // A missing UserId is handled the same as an unknown user.
        User? user = request.UserId is { } id
            ? await db.Users.FirstOrDefaultAsync(u => u.Id == id, ct)
            : null;
        if (user is null)
            return TypedResults.NotFound(
                new { error = "That person is no longer there." });

        user.OwnMobileMoney = request.Allowed;
        await db.SaveChangesAsync(ct);

        return await GetFloorAsync(http, db, ct);
    }

    // The last staff member to have taken, or handed over, one of this tab's
    // orders. A tab with no such order has no one.
    private static async Task<IResult> HandToAsync(
        Guid? tabId, DaltanoDbContext db, CancellationToken ct)
    {
        // Without a tab id both values stay null and the response is still 200 with no person.
        Guid? userId = null;
        if (tabId is { } tab)
            userId = await db.QrOrderStaff.AsNoTracking()
                .Where(o => o.TabId == tab
                    && (o.BartenderUserId != null || o.GivenByUserId != null))
                .OrderByDescending(o => o.TakenAt)
                .Select(o => o.BartenderUserId ?? o.GivenByUserId)
                .FirstOrDefaultAsync(ct);

        // The name is null when the stored user no longer exists.
        string? name = userId is { } u
            ? await db.Users.Where(x => x.Id == u).Select(x => x.DisplayName)
                .FirstOrDefaultAsync(ct)
            : null;
        return TypedResults.Ok(new HandToResponse(userId, name));
    }

    private static async Task<IResult> SaveSettingsAsync(
        FloorSettingsRequest request, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        // The settings row is required; without it nothing can be changed.
        BusinessSettings? settings = await db.BusinessSettings.FirstOrDefaultAsync(ct);
        if (settings is null)
            return TypedResults.Conflict(new { error = "Business setup has not been completed." });

        // Each field is optional and checked on its own; if any given value is out of range the
        // request returns before saving, so neither value is stored.
        if (request.WaiterOrderLimit is { } limit)
        {
            if (limit is < 0 or > 20)
                return TypedResults.BadRequest(
                    new { error = "Orders per waiter must be 0 (no limit) to 20." });
            settings.WaiterOrderLimit = limit;
        }
        if (request.HandoverMinutes is { } minutes)
        {
            if (minutes is < 1 or > 120)
                return TypedResults.BadRequest(
                    new { error = "Minutes to hand over cash must be 1 to 120." });
            settings.HandoverMinutes = minutes;
        }

        await db.SaveChangesAsync(ct);
        return await GetFloorAsync(http, db, ct);
    }

    private static async Task<IResult> SavePointAsync(
        Guid? id, SavePointRequest request, DaltanoDbContext db, CancellationToken ct)
    {
        ServingPoint? point;
        if (id is { } existing)
        {
            point = await db.ServingPoints.FirstOrDefaultAsync(p => p.Id == existing, ct);
            if (point is null)
                return TypedResults.NotFound(
                    new { error = "That serving point is no longer there." });
        }
        else
        {
            // The new point is added before validation, but a failed check returns before
            // SaveChangesAsync, so nothing is inserted.
            point = new ServingPoint { Id = Guid.NewGuid(), CreatedAt = DateTimeOffset.UtcNow };
            db.ServingPoints.Add(point);
        }

        // A name is required when creating; when updating it changes only if one is sent.
        if (request.Name is not null || id is null)
        {
            string name = request.Name?.Trim() ?? "";
            if (name.Length == 0)
                return TypedResults.BadRequest(
                    new { error = $"Name the serving point, e.g. \"Main bar\"." });
            if (name.Length > ServingPoint.NameMaxLength)
                return TypedResults.BadRequest(
                    new { error = $"The name must be at most {ServingPoint.NameMaxLength} characters." });
            // Names must be unique ignoring case, and the point itself is excluded so keeping its
            // own name passes.
            if (await db.ServingPoints.AnyAsync(
                    p => p.Id != point.Id && p.Name.ToLower() == name.ToLower(), ct))
                return TypedResults.Conflict(
                    new { error = $"There is already a serving point called {name}." });
            point.Name = name;
        }

        // IsActive and SortOrder change only when the request includes them.
        if (request.IsActive is { } active) point.IsActive = active;
        if (request.SortOrder is { } sort) point.SortOrder = sort;

        await db.SaveChangesAsync(ct);
        return TypedResults.Ok(
            new ServingPointResponse(point.Id, point.Name, point.IsActive, point.SortOrder));
    }
}
