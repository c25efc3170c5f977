using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Bar;

public static class KitchenOrders
{
    /// <summary>
    /// Served orders stay on the screen this long so the kitchen can see what went out. Orders
    /// served more than <see cref="ServedShownFor"/> ago drop off.
    /// </summary>
    public static readonly TimeSpan ServedShownFor = TimeSpan.FromMinutes(30);

    // ── Setup ──────────────────────────────────────────────────────────────

    public static void Configure(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<KitchenOrder>(order =>
        {
            order.ToTable("bar_kitchen_orders");
            order.HasKey(o => o.Id);
            // The database always generates Number and never takes a value from the application.
            // FollowStaffAsync finds orders by it, so the unique index also serves that lookup.
            order.Property(o => o.Number).UseIdentityAlwaysColumn();
            order.HasIndex(o => o.Number).IsUnique();
            order.Property(o => o.Kind).HasConversion<string>().HasMaxLength(16);
            order.Property(o => o.Status).HasConversion<string>().HasMaxLength(16);
            order.Property(o => o.Title).HasMaxLength(KitchenOrder.TitleMaxLength).IsRequired();
            order.Property(o => o.CustomerName).HasMaxLength(KitchenOrder.NameMaxLength);
            order.Property(o => o.Phone).HasMaxLength(KitchenOrder.PhoneMaxLength);
            // Matches the screen query, which filters on status and sorts by creation time.
            order.HasIndex(o => new { o.Status, o.CreatedAt });
            order.HasIndex(o => o.SaleId);
            order.HasIndex(o => o.TabId);
            order.HasMany(o => o.Lines).WithOne().HasForeignKey(l => l.OrderId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<KitchenOrderLine>(line =>
        {
            line.ToTable("bar_kitchen_order_lines");
            line.HasKey(l => l.Id);
            line.Property(l => l.ProductName).HasMaxLength(200).IsRequired();
            line.Property(l => l.Quantity).HasPrecision(18, 3);
            line.Property(l => l.Choices).HasMaxLength(300);
            line.Property(l => l.Note).HasMaxLength(200);
        });
    }

    public static void Map(RouteGroupBuilder bar)
    {
        bar.MapGet("/kitchen", GetAsync);
        bar.MapPost("/kitchen/{id:guid}/status", SetStatusAsync);
        bar.MapPost("/kitchen/{id:guid}/picked-up", PickedUpAsync);
    }

    // ── Feeding the screen ─────────────────────────────────────────────────

    /// <summary>
    /// Put one order on the kitchen screen, keeping only the lines whose product category is sent
    /// to the kitchen station. Returns null when not one line in it is food; that is not a mistake,
    /// it is how a cocktail and a burger can sit in the same tab and each land where they should.
    /// </summary>
    public static async Task<KitchenOrder?> AddAsync(
        DaltanoDbContext db,
        KitchenOrderKind kind,
        string title,
        string? customerName,
        string? phone,
        Guid? tabId,
        int? round,
        Guid? saleId,
        Guid? shopId,
        Guid? userId,
        DateTimeOffset now,
        IReadOnlyList<KitchenItem> items,
        CancellationToken ct)
    {
        // Returning null here matches the no-food case, so callers treat "nothing to cook" the
        // same way whether or not any items came in.
        if (items.Count == 0)
        {
            return null;
        }

        // Which of those lines are food at all, asked once for the whole batch.
        var productIds = items.Select(i => i.ProductId).Distinct().ToList();
        // Left as a query rather than a list, so the category check runs inside the same database
        // query as the product lookup.
        var kitchenCategories = db.BarCategoryStations.AsNoTracking()
            .Where(s => s.Station == PrintStation.Kitchen).Select(s => s.CategoryId);
        var kitchenProducts = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id) && p.CategoryId != null && kitchenCategories.Contains(p.CategoryId.Value))
            .Select(p => p.Id)
            .ToListAsync(ct);

        // Item order is kept, so the lines appear on the screen in the order they were rung up:
        // their ids are made rising in that order, and the screen lists them by id.
        var food = items.Where(i => kitchenProducts.Contains(i.ProductId)).ToList();
        if (food.Count == 0)
        {
            return null;
        }
        var lineIds = food.Select(_ => Guid.CreateVersion7(now)).Order().ToList();

        var order = new KitchenOrder
        {
            Id = Guid.CreateVersion7(),
            Kind = kind,
            Title = Clip(title, KitchenOrder.TitleMaxLength),
            CustomerName = customerName,
            Phone = phone,
            TabId = tabId,
            Round = round,
            SaleId = saleId,
            ShopId = shopId,
            CreatedByUserId = userId,
            CreatedAt = now,
            Lines = food.Select((i, n) => new KitchenOrderLine
            {
                Id = lineIds[n],
                ProductId = i.ProductId,
                ProductName = i.Name,
                Quantity = i.Quantity,
                Choices = i.Choices,
                Note = i.Note,
            }).ToList(),
        };
        // The order is only added to the context and is not saved here; it is written when the
        // caller saves. Number comes from an identity column, so it is filled in only at save
        // time.
        db.KitchenOrders.Add(order);
        return order;
    }

    // ── The screen ─────────────────────────────────────────────────────────

    private static async Task<IResult> GetAsync(HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        var shopId = ShopContext.From(http);
        var servedSince = DateTimeOffset.UtcNow - ServedShownFor;

        var orders = await db.KitchenOrders.AsNoTracking()
            .Include(o => o.Lines)
            .Where(o => o.ShopId == shopId)
            .Where(o => o.Status != KitchenOrderStatus.Served || o.ServedAt >= servedSince)
            .OrderBy(o => o.CreatedAt)
            .Take(200)
            .ToListAsync(ct);

        // Who was on the till — one query for every name on the page, not one per order.
        var userIds = orders.SelectMany(o =>
                new Guid?[] { o.CreatedByUserId, o.CollectedByUserId })
            .OfType<Guid>().Distinct().ToList();
        var names = await db.Users.AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.DisplayName, ct);

        return Results.Ok(orders.Select(o => ToResponse(o, names)).ToList());
    }

    private static async Task<IResult> SetStatusAsync(
        Guid id, KitchenStatusRequest request, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        // Enum.TryParse also accepts numeric text such as "7", so IsDefined rejects numbers that
        // name no status.
        if (!Enum.TryParse<KitchenOrderStatus>(request.Status?.Trim(), ignoreCase: true, out var status)
            || !Enum.IsDefined(status))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["status"] = ["Choose Cooking, Ready or Served."],
            });
        }

        var shopId = ShopContext.From(http);
        var order = await db.KitchenOrders.Include(o => o.Lines)
            .FirstOrDefaultAsync(o => o.Id == id && o.ShopId == shopId, ct);
        if (order == null)
        {
            return Results.NotFound(new { error = "That order is not on the kitchen screen any more." });
        }

        var now = DateTimeOffset.UtcNow;
        order.Status = status;
        // Ready and Served keep an existing ReadyAt rather than restamping it, so going from Ready
        // to Served leaves the ready time as first set. Moving back to Cooking clears it.
        order.ReadyAt = status is KitchenOrderStatus.Ready or KitchenOrderStatus.Served ? order.ReadyAt ?? now : null;
        // ServedAt survives only while the order stays Served. Reopening clears it, and serving
        // again stamps a new time.
        order.ServedAt = status == KitchenOrderStatus.Served ? order.ServedAt ?? now : null;
        if (status != KitchenOrderStatus.Served)
        {
            order.CollectedByUserId = null;            // reopened — nobody has it yet
        }
        await db.SaveChangesAsync(ct);

        var userIds = new Guid?[] { order.CreatedByUserId, order.CollectedByUserId }
            .OfType<Guid>().ToList();
        var names = await db.Users.AsNoTracking()
            .Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.DisplayName, ct);
        return Results.Ok(ToResponse(order, names));
    }

    /// <summary>
    /// Hands the whole order out in one press: it goes straight to Served, recording who collected it.
    /// </summary>
    private static async Task<IResult> PickedUpAsync(
        Guid id, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        var shopId = ShopContext.From(http);
        var order = await db.KitchenOrders.Include(o => o.Lines)
            .FirstOrDefaultAsync(o => o.Id == id && o.ShopId == shopId, ct);
        if (order == null)
        {
            return Results.NotFound(new { error = "That order is not on the kitchen screen any more." });
        }
        // Refusing a second pickup keeps the first collector and served time in place.
        if (order.Status == KitchenOrderStatus.Served)
        {
            return Results.Conflict(new { error = "Someone already took it." });
        }
        var now = DateTimeOffset.UtcNow;
        order.Status = KitchenOrderStatus.Served;
        // An order picked up while still cooking gets its ready time set to the same moment as its
        // served time.
        order.ReadyAt ??= now;
        order.ServedAt = now;
        order.CollectedByUserId = CurrentUser.Id(http);
        await db.SaveChangesAsync(ct);

        var userIds = new Guid?[] { order.CreatedByUserId, order.CollectedByUserId }.OfType<Guid>().ToList();
        var names = await db.Users.AsNoTracking()
            .Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.DisplayName, ct);
        return Results.Ok(ToResponse(order, names));
    }

    /// <summary>
    /// A user id with no matching user gives a null name instead of failing.
    /// </summary>
    private static KitchenOrderResponse ToResponse(KitchenOrder o, Dictionary<Guid, string> names) => new(
        o.Id, o.Number, o.Kind.ToString(), o.Title, o.CustomerName, o.Phone, o.Status.ToString(),
        o.CreatedAt, o.ReadyAt, o.ServedAt, o.Round,
        o.CreatedByUserId is { } creator ? (names.TryGetValue(creator, out var n) ? n : null) : null,
        o.Lines.OrderBy(l => l.Id).Select(l => new KitchenLineResponse(l.ProductName, l.Quantity, l.Choices, l.Note)).ToList(),
        o.CollectedByUserId is { } collector ? (names.TryGetValue(collector, out var c) ? c : null) : null,
        o.TabId);

    /// <summary>
    /// Moves an order, found by its number, forward to a food status set elsewhere; it never moves
    /// an order back.
    /// </summary>
    public static async Task FollowStaffAsync(DaltanoDbContext db, long number, string foodStatus, Guid? by, CancellationToken ct)
    {
        // Unknown status text is dropped without an error, so a caller cannot tell an ignored
        // update from an applied one.
        if (!Enum.TryParse<KitchenOrderStatus>(foodStatus, ignoreCase: true, out var status))
        {
            return;
        }
        // This lookup has no shop filter, unlike the screen endpoints, because the order number is
        // unique across all shops.
        var order = await db.KitchenOrders.FirstOrDefaultAsync(o => o.Number == number, ct);
        // Status order comes from the enum's declared order, so this relies on Cooking, Ready and
        // Served being declared in that sequence. An update for a status the order already has, or
        // one behind it, changes nothing.
        if (order is null || order.Status >= status)            // one way: cooking → ready → served
        {
            return;
        }
        var now = DateTimeOffset.UtcNow;
        order.Status = status;
        // Set for Ready and also for Served, so an order that skips Ready still gets a ready time.
        // For example, Cooking straight to Served stamps ReadyAt and ServedAt with the same
        // moment.
        order.ReadyAt ??= now;
        if (status == KitchenOrderStatus.Served)
        {
            order.ServedAt ??= now;
            // Keeps the first collector; a later forward update cannot overwrite who took the
            // order.
            order.CollectedByUserId ??= by;
        }
        await db.SaveChangesAsync(ct);
    }

    private static string Clip(string text, int max) => text.Length <= max ? text : text[..max];
}

public sealed record PerformerNumberRequest(string MobileMoney);
