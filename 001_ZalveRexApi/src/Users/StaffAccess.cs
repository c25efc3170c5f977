using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Business;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Users;

/// <summary>
/// Works out what each person may do from their job title and grants, and seeds the usual job
/// titles the first time a shop moves to this model.
/// </summary>
public static class StaffAccess
{
    /// <summary>Everything, nothing limits an admin.</summary>
    private static readonly IReadOnlyList<string> Everything = Permissions.All.Select(p => p.Key).ToList();

    /// <summary>
    /// Every person's access at once, loaded in a handful of queries no matter how many people
    /// there are.
    /// </summary>
    public static async Task<Dictionary<Guid, UserAccess>> LoadAsync(
        DaltanoDbContext db, IReadOnlyCollection<User> users, CancellationToken ct)
    {
        // Only people with a title are looked up; a title id not found leaves the person with no
        // title and no title permissions.
        var positionIds = users.Where(u => u.PositionId.HasValue).Select(u => u.PositionId!.Value).Distinct().ToList();
        var positions = await db.StaffPositions.AsNoTracking()
            .Where(p => positionIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        var ids = users.Select(u => u.Id).ToList();
        var now = DateTimeOffset.UtcNow;
        // A grant counts only while it has not been removed and either has no expiry or expires
        // strictly after now; one expiring exactly now is already out.
        var grants = await db.PermissionGrants.AsNoTracking()
            .Where(g => ids.Contains(g.UserId) && g.RemovedAt == null
                && (g.ExpiresAt == null || g.ExpiresAt > now))
            .OrderBy(g => g.CreatedAt)
            .ToListAsync(ct);
        // Looked up in one query for all grants; a granter missing from the users table shows with
        // a null name.
        var names = await NamesAsync(db, grants.Select(g => g.GrantedByUserId), ct);

        var result = new Dictionary<Guid, UserAccess>();
        foreach (var user in users)
        {
            var mine = grants.Where(g => g.UserId == user.Id)
                .Select(g => ToResponse(g, names)).ToList();
            // Admins still carry their grants for showing history, but the grants never narrow
            // what they may do.
            if (user.Role == UserRole.Admin)
            {
                // An admin is never limited.
                result[user.Id] = new UserAccess(null, Everything, mine);
                continue;
            }

            var position = user.PositionId is { } id ? positions.GetValueOrDefault(id) : null;
            // When any live grant exists, the permissions are the union of all live grants and the
            // job title's permissions are not used at all; the title is only used when there are
            // no grants.
            var perms = mine.Count > 0
                ? Permissions.Clean(mine.SelectMany(g => g.Permissions))
                : Permissions.Clean(position?.Permissions ?? new());
            result[user.Id] = new UserAccess(position?.Name, perms, mine);
        }

        return result;
    }

    /// <summary>What one person may do.</summary>
    public static async Task<IReadOnlyList<string>> PermissionsOfAsync(
        DaltanoDbContext db, User user, CancellationToken ct)
    {
        if (user.Role == UserRole.Admin) return Everything;

        var now = DateTimeOffset.UtcNow;
        var granted = await db.PermissionGrants.AsNoTracking()
            .Where(g => g.UserId == user.Id && g.RemovedAt == null
                && (g.ExpiresAt == null || g.ExpiresAt > now))
            .Select(g => g.Permissions)
            .ToListAsync(ct);
        // Same rule as the bulk load: any live grant replaces the job title's permissions rather
        // than adding to them, so both paths must change together.
        if (granted.Count > 0) return Permissions.Clean(granted.SelectMany(p => p));

        var own = user.PositionId is { } id
            ? await db.StaffPositions.AsNoTracking()
                .Where(p => p.Id == id)
                .Select(p => p.Permissions)
                .FirstOrDefaultAsync(ct) ?? new List<string>()
            : new List<string>();
        return Permissions.Clean(own);
    }

    /// <summary>One person's access. <see cref="LoadAsync(DaltanoDbContext, IReadOnlyCollection{User}, CancellationToken)"/> is the same thing for everyone.</summary>
    public static async Task<UserAccess> LoadAsync(
        DaltanoDbContext db, User user, CancellationToken ct)
        => (await LoadAsync(db, [user], ct))[user.Id];

    /// <summary>One row of grant history, with the name of the person who granted it.</summary>
    public static GrantResponse ToResponse(PermissionGrant g, IReadOnlyDictionary<Guid, string> names)
        => new(
            g.Id,
            Permissions.Clean(g.Permissions),
            g.Label,
            g.Reason,
            g.ExpiresAt,
            g.CreatedAt,
            names.GetValueOrDefault(g.GrantedByUserId),
            g.RemovedAt);

    /// <summary>The names of the people behind some grants, for showing rather than linking.</summary>
    public static async Task<Dictionary<Guid, string>> NamesAsync(
        DaltanoDbContext db, IEnumerable<Guid> ids, CancellationToken ct)
    {
        // Skipping the query on an empty list avoids a round trip when there are no grants.
        var list = ids.Distinct().ToList();
        return list.Count == 0
            ? new()
            : await db.Users.AsNoTracking().Where(u => list.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.DisplayName, ct);
    }

    /// <summary>
    /// The job titles a new shop starts with. A bar has its own set.
    /// </summary>
    public static List<(string Name, List<string> Permissions)> Defaults(BusinessType type, bool cashiersMayReturn = false)
    {
        var bar = type == BusinessType.BarRestaurant;

        // When cashiers may refund, they can take returns without approval. Off by default.
        List<string> cashier() => cashiersMayReturn
            ? ["Sell", "Discount", "ReturnsWithoutApproval"]
            : ["Sell", "Discount"];

        var manager = new List<string>
        {
            "Sell", "Discount", "ReturnsWithoutApproval", "ApproveReturns",
            "ApproveFloorReports",
            "Products", "Stock", "Purchases", "Customers", "Reports",
        };
        // Only bars have tabs, so only a bar manager can void tab items.
        if (bar) manager.Add("VoidTabItems");

        if (!bar)
            return
            [
                ("Cashier", cashier()),
                ("Worker", ["FloorTasks"]),
                ("Manager", manager),
            ];

        return
        [
            ("Waiter", ["StaffAppOrders"]),
            ("Bartender", cashier()),
            ("DJ", ["DjBooth"]),
            ("Performer", ["Performer"]),
            ("Manager", manager),
        ];
    }

    /// <summary>Makes sure a shop has job titles to work with, and gives everyone who had none the matching one. Safe to run more than once.</summary>
    public static async Task EnsureAsync(DaltanoDbContext db, CancellationToken ct)
    {
        var settings = await BusinessSettings.GetAsync(db, ct);
        if (settings is null) return;

        var positions = await db.StaffPositions.OrderBy(p => p.SortOrder).ToListAsync(ct);
        var now = DateTimeOffset.UtcNow;

        StaffPosition Seed(string name, List<string> permissions)
        {
            var position = new StaffPosition
            {
                Id = Guid.CreateVersion7(),
                Name = name,
                Permissions = Permissions.Clean(permissions),
                SortOrder = positions.Count == 0 ? 0 : positions.Max(p => p.SortOrder) + 1,
                CreatedAt = now,
            };
            positions.Add(position);
            db.StaffPositions.Add(position);
            return position;
        }

        // Defaults are seeded only into a shop with no titles at all, so existing titles are never
        // topped up beyond the DJ and Performer checks.
        if (positions.Count == 0)
        {
            foreach (var (name, permissions) in Defaults(settings.BusinessType, settings.CashiersMayReturn))
                Seed(name, permissions);
        }

        // A bar whose positions predate DJ and Performer still needs someone able to work the
        // booth and the stage after this upgrade, but only when no position already has the
        // permission or the name.
        if (settings.BusinessType == BusinessType.BarRestaurant)
        {
            // Matching on either the permission or the name lets a shop that renamed or rebuilt
            // these titles avoid getting a duplicate on every run.
            if (!positions.Any(p => p.Permissions.Contains("DjBooth"))
                && !positions.Any(p => string.Equals(p.Name, "DJ", StringComparison.OrdinalIgnoreCase)))
                Seed("DJ", new() { "DjBooth" });
            if (!positions.Any(p => p.Permissions.Contains("Performer"))
                && !positions.Any(p => string.Equals(p.Name, "Performer", StringComparison.OrdinalIgnoreCase)))
                Seed("Performer", new() { "Performer" });
        }

        // People still carrying an old role get the nearest job title and move to the staff role.
        var people = await db.Users.Where(u => u.Role != UserRole.Admin && u.Role != UserRole.Staff).ToListAsync(ct);
        foreach (var user in people)
        {
            // Waiters who could collect payments get a separately named title so they keep that
            // ability once the flag is cleared below; any role not listed becomes a Bartender or
            // Cashier with selling and discount only.
            var (name, job) = user.Role switch
            {
                UserRole.Waiter => user.MayCollectPayments
                    ? ("Waiter (takes payment)", (List<string>)["StaffAppOrders", "StaffAppPayments"])
                    : ("Waiter", (List<string>)["StaffAppOrders"]),
                UserRole.Worker => ("Worker", (List<string>)["FloorTasks"]),
                UserRole.Manager => ("Manager", Defaults(settings.BusinessType).First(d => d.Name == "Manager").Permissions),
                _ => settings.BusinessType == BusinessType.BarRestaurant
                    ? ("Bartender", (List<string>)["Sell", "Discount"])
                    : ("Cashier", (List<string>)["Sell", "Discount"]),
            };

            // The name match ignores case, so an existing "manager" title is reused rather than
            // seeded again, and its permissions are left as they are.
            var position = positions.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? Seed(name, job);
            user.PositionId = position.Id;
            user.Role = UserRole.Staff;
            // Cleared because payment rights now come from the title; leaving it set would keep an
            // old flag alive beside the new model.
            user.MayCollectPayments = false;
        }

        // One save at the end keeps seeded titles and moved people together; nothing is written if
        // an earlier step throws.
        await db.SaveChangesAsync(ct);
    }
}
