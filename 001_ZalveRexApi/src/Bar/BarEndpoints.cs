/*
 * Maps the /bar routes and handles tables and tabs. A tab is opened on a table or under a name,
 * collects rounds of lines, and is then closed, marked left unpaid, reopened or handed to another
 * user. Every route sits under one filter that answers 409 unless the business type is
 * bar-restaurant. Handlers that change a tab load it tracked, check its status, change entities
 * and save. Rounds, splits and voids first begin a transaction and row-lock the tab with
 * LockTabAsync before loading it, then commit. Responses come from ToResponseAsync, which reads
 * the tab's loaded lines, so new lines are added to tab.Lines as well as to the context.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using ZalveRex.Api.Business;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;
using ZalveRex.Api.Inventory;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Bar;

/// <summary>
/// Bar mode. Rounds, splits and voids run on a database transaction and take a
/// row lock on the tab; a round also locks the stock of what it sells
/// (<see cref="StockLevels" />), so stock is never double-sold between concurrent
/// sales. The server recomputes every price: the client sends ids and
/// quantities, never money.
/// </summary>
public static partial class BarEndpoints
{
    /// <summary>A tab may be reopened for this long after it is closed.</summary>
    public static readonly TimeSpan ReopenWithin = TimeSpan.FromHours(12);

    /// <summary>
    /// This caps the lines in one round request; a larger request fails validation before any
    /// database work.
    /// </summary>
    const int MaxRoundLines = 100;

    public static IEndpointRouteBuilder MapBarEndpoints(this IEndpointRouteBuilder app)
    {
        // One switch keeps bar mode closed when the business does not run a
        // bar. Existing data is left untouched if the switch is turned off.
        var group = app.MapGroup("/bar").AddEndpointFilter(
            async (context, next) =>
            {
                // Endpoint filters get no parameter binding, so the context is resolved from the
                // request's services.
                var db = context.HttpContext.RequestServices.GetRequiredService<DaltanoDbContext>();
                var business = await BusinessSettings.GetAsync(db, context.HttpContext.RequestAborted);
                // A missing settings row is refused the same as any other business type.
                return business?.BusinessType == BusinessType.BarRestaurant
                    ? await next(context)
                    : Results.Conflict(new
                    {
                        title = "Tabs, tables and happy hours are for bars and restaurants.",
                    });
            });

        // Kitchen orders, choices, QR ordering, serving points and regulars are
        // mapped from their own files so this one stays about the tab itself.
        KitchenOrders.Map(group);
        // These register inside the same group, so they inherit the business-type filter above.
        BarChoices.Map(group);
        QrOrdering.Map(group);
        ServingPoints.Map(group);
        Regulars.Map(group);
        QrDjBooth.MapTab(group);

        // ---------------- Tables ----------------

        group.MapGet("/tables", GetTablesAsync);

        // Table changes need the Admin policy; the GET above adds no requirement of its own here.
        group.MapPost("/tables", CreateTableAsync).RequireAuthorization("Admin");
        group.MapPut("/tables/{id:guid}", UpdateTableAsync).RequireAuthorization("Admin");

        // ---------------- Tabs ----------------

        group.MapGet("/tabs", GetTabsAsync);
        group.MapGet("/tabs/{id:guid}", GetTabAsync);
        group.MapPost("/tabs", OpenTabAsync);
        group.MapPut("/tabs/{id:guid}", UpdateTabAsync);
        group.MapPost("/tabs/{id:guid}/close", CloseTabAsync);
        group.MapPost("/tabs/{id:guid}/reopen", ReopenTabAsync);
        group.MapPost("/tabs/{id:guid}/left-unpaid", LeftUnpaidAsync);
        group.MapPost("/tabs/{id:guid}/waiter", MoveTabAsync);

        // Rounds, splits and voids each row-lock the tab inside a transaction before reading it.
        group.MapPost("/tabs/{id:guid}/rounds", AddRoundAsync);
        group.MapPost("/tabs/{id:guid}/lines/{lineId:guid}/split", SplitLineAsync);
        group.MapPost("/tabs/{id:guid}/lines/{lineId:guid}/void", VoidLineAsync)
            .RequireAuthorization(AuthPolicies.Permission("VoidTabItems"));

        // ---------------- Happy hours ----------------

        group.MapGet("/happy-hours", GetHappyHoursAsync);
        group.MapGet("/happy-hours/active", GetActiveHappyHoursAsync);
        // POST passes a null id so SaveHappyHourAsync creates a rule; PUT passes the route id so
        // it updates one.
        group.MapPost("/happy-hours", (SaveHappyHourRequest r, DaltanoDbContext db, CancellationToken ct)
            => SaveHappyHourAsync(null, r, db, ct)).RequireAuthorization(AuthPolicies.Permission("Products"));
        group.MapPut("/happy-hours/{id:guid}", (Guid id, SaveHappyHourRequest r, DaltanoDbContext db, CancellationToken ct)
            => SaveHappyHourAsync(id, r, db, ct)).RequireAuthorization(AuthPolicies.Permission("Products"));

        // ---------------- Printing ----------------

        group.MapGet("/stations", GetStationsAsync);
        group.MapPut("/stations/{categoryId:guid}", SaveStationAsync).RequireAuthorization("Admin");

        // ---------------- Stock links ----------------

        group.MapGet("/stock-links", GetStockLinksAsync);
        group.MapPut("/stock-links/{productId:guid}", SaveStockLinkAsync).RequireAuthorization("Admin");
        group.MapDelete("/stock-links/{productId:guid}", DeleteStockLinkAsync).RequireAuthorization("Admin");

        // ---------------- Rooms hired by the hour ----------------

        BarRoomEndpoints.Map(group);

        // The builder is returned so registration calls can chain.
        return app;
    }

    // ------------------------------------------------------------------ Tables

    static async Task<IResult> GetTablesAsync(DaltanoDbContext db, CancellationToken ct)
    {
        // Inactive tables sort after active ones, then by SortOrder and name. The projection runs
        // in the query, so only the response fields are read.
        var tables = await db.BarTables.AsNoTracking()
            .OrderByDescending(t => t.IsActive)
            .ThenBy(t => t.SortOrder)
            .ThenBy(t => t.Name)
            .Select(t => new BarTableResponse(t.Id, t.Name, t.Area, t.SortOrder, t.IsActive))
            .ToListAsync(ct);
        return Results.Ok(tables);
    }

    static async Task<IResult> CreateTableAsync(
        SaveBarTableRequest request, DaltanoDbContext db, CancellationToken ct)
    {
        // The id is set before validation so that the duplicate-name check, which skips the
        // table's own id, also excludes this new table.
        var table = new BarTable { Id = Guid.CreateVersion7() };
        if (await ApplyTableAsync(table, request, db, ct) is { } problem)
            return problem;

        // The table is added only after ApplyTableAsync returns null, so a refused request leaves
        // nothing pending to save.
        db.BarTables.Add(table);
        await db.SaveChangesAsync(ct);
        return Results.Created($"/bar/tables/{table.Id}", ToResponse(table));
    }

    static async Task<IResult> UpdateTableAsync(
        Guid id, SaveBarTableRequest request, DaltanoDbContext db, CancellationToken ct)
    {
        // The table is loaded tracked, so ApplyTableAsync's assignments are saved below.
        var table = await db.BarTables.FirstOrDefaultAsync(t => t.Id == id, ct);
        if (table is null)
            return Results.NotFound(new { title = "Table not found." });

        if (await ApplyTableAsync(table, request, db, ct) is { } problem)
            return problem;

        await db.SaveChangesAsync(ct);
        return Results.Ok(ToResponse(table));
    }

    /// <summary>Validates and copies the editable fields onto the table.</summary>
    static async Task<IResult?> ApplyTableAsync(
        BarTable table, SaveBarTableRequest request, DaltanoDbContext db, CancellationToken ct)
    {
        // The method returns null on success; otherwise it returns the first failing check as the
        // result to send back.
        var name = Clean(request.Name);
        var area = Clean(request.Area);

        if (name is null)
            return Invalid("name", "Table name is required, e.g. \"Table 4\".");
        if (name.Length > BarTable.NameMaxLength)
            return Invalid("name", "Table name must be at most 50 characters.");
        if (area is not null && area.Length > BarTable.AreaMaxLength)
            return Invalid("area", "Area must be at most 50 characters.");

        // Both sides are lowercased, so "table 4" clashes with "Table 4". The table's own id is
        // excluded so it can keep its name.
        if (await db.BarTables.AnyAsync(t => t.Id != table.Id && t.Name.ToLower() == name.ToLower(), ct))
            return Results.Conflict(new { title = "There is already a table called \"" + name + "\"." });

        table.Name = name;
        table.Area = area;
        // A null keeps the current value, which lets an update leave SortOrder and IsActive
        // untouched.
        table.SortOrder = request.SortOrder ?? table.SortOrder;
        table.IsActive = request.IsActive ?? table.IsActive;
        return null;
    }

    static BarTableResponse ToResponse(BarTable t)
        => new(t.Id, t.Name, t.Area, t.SortOrder, t.IsActive);

    // -------------------------------------------------------------------- Tabs

    static async Task<IResult> GetTabsAsync(
        string? status, int? days, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        // Only tabs of the request's shop are listed.
        var shopId = ShopContext.From(http);
        var query = db.BarTabs.AsNoTracking().Where(t => t.ShopId == shopId);

        // A waiter's pad only shows the tabs they opened; the bartender and the
        // managers see all of them.
        if (CurrentUser.IsWaiter(http))
        {
            var me = CurrentUser.Id(http);
            query = query.Where(t => t.OpenedByUserId == me);
        }

        if (string.Equals(status, "closed", StringComparison.OrdinalIgnoreCase))
        {
            // days defaults to 1 and is clamped to 1–31: days=0 gives 1, and days=90 gives 31.
            // Closed tabs are kept from that many days back.
            var since = DateTimeOffset.UtcNow.AddDays(-Math.Clamp(days ?? 1, 1, 31));
            query = query.Where(t => t.Status == TabStatus.Closed && t.ClosedAt >= since);
        }
        else
        {
            // Any status other than "closed", including none at all, lists the open tabs.
            query = query.Where(t => t.Status == TabStatus.Open);
        }

        // Tabs with no table sort last through int.MaxValue, and the list is capped at 300. Line
        // quantities and prices are projected so the totals can be summed in memory.
        var tabs = await query
            .OrderBy(t => t.Table == null ? int.MaxValue : t.Table.SortOrder)
            .ThenBy(t => t.OpenedAt)
            .Take(300)
            .Select(t => new
            {
                t.Id,
                t.Number,
                t.TableId,
                TableName = t.Table == null ? null : t.Table.Name,
                t.Name,
                t.OpenedAt,
                t.OpenedByUserId,
                t.Status,
                t.ClosedAt,
                Open = t.Lines.Where(l => l.Status == TabLineStatus.Open)
                    .Select(l => new { l.Quantity, l.UnitPrice }).ToList(),
                // Everything but voided items counts towards the tab's total.
                Kept = t.Lines.Where(l => l.Status != TabLineStatus.Void)
                    .Select(l => new { l.Quantity, l.UnitPrice }).ToList()
            })
            .ToListAsync(ct);

        // One query resolves the names of every opener in the list.
        var names = await UserNamesAsync(db, tabs.Select(t => t.OpenedByUserId), ct);

        // Each line is rounded by Money.Round before summing. For example, open lines of 2 × 3.50
        // and 1 × 4.25 give 11.75 with a count of 2. The last figure sums every non-void line, so
        // paid and left-unpaid items count too.
        return Results.Ok(tabs.Select(t => new TabSummaryResponse(
                t.Id, t.Number, t.TableId, t.TableName, t.Name, Title(t.Number, t.TableName, t.Name),
                t.OpenedAt, Name(names, t.OpenedByUserId),
                t.Open.Sum(l => Money.Round(l.Quantity * l.UnitPrice)),
                t.Open.Count, t.Status.ToString(), t.ClosedAt,
                t.Kept.Sum(l => Money.Round(l.Quantity * l.UnitPrice))))
            .ToList());
    }

    static async Task<IResult> GetTabAsync(Guid id, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        // The read is untracked. A tab the caller may not use answers 404 like a missing one.
        var tab = await LoadTabAsync(db, id, track: false, ct);
        if (tab is null || !MayUse(http, tab))
            return TabNotFound();

        return Results.Ok(await ToResponseAsync(db, tab, ct));
    }

    internal static async Task<IResult> OpenTabAsync(
        OpenTabRequest request, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        // The shop scope comes first; a problem result returns before anything is built.
        var (shopId, scopeProblem) = await ShopContext.ForWriteAsync(http, db, ct);
        if (scopeProblem is not null)
            return scopeProblem;

        // The id, shop, opener and open time are set here; the table, name and note come from
        // ApplyTabAsync.
        var tab = new BarTab
        {
            Id = Guid.CreateVersion7(),
            ShopId = shopId,
            OpenedByUserId = CurrentUser.Id(http),
            OpenedAt = DateTimeOffset.UtcNow,
        };

        // Validation runs before Add, so a refused request leaves no pending tab.
        if (await ApplyTabAsync(tab, request.TableId, request.Name, request.Note, db, ct) is { } problem)
            return problem;

        db.BarTabs.Add(tab);
        await db.SaveChangesAsync(ct);
        // ApplyTabAsync sets only TableId, so the table is loaded here to supply the response's
        // table name and title.
        tab.Table = tab.TableId is null ? null : await db.BarTables.FindAsync([tab.TableId], ct);
        return Results.Created($"/bar/tabs/{tab.Id}", await ToResponseAsync(db, tab, ct));
    }

    static async Task<IResult> UpdateTabAsync(
        Guid id, OpenTabRequest request, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        var tab = await LoadTabAsync(db, id, track: true, ct);
        if (tab is null || !MayUse(http, tab))
            return TabNotFound();
        if (tab.Status != TabStatus.Open)
            return TabClosed();

        if (await ApplyTabAsync(tab, request.TableId, request.Name, request.Note, db, ct) is { } problem)
            return problem;

        await db.SaveChangesAsync(ct);
        // The navigation is refreshed after a possible table change, so the response shows the new
        // table's name.
        tab.Table = tab.TableId is null ? null : await db.BarTables.FindAsync([tab.TableId], ct);
        return Results.Ok(await ToResponseAsync(db, tab, ct));
    }

    static async Task<IResult> CloseTabAsync(Guid id, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        var tab = await LoadTabAsync(db, id, track: true, ct);
        if (tab is null || !MayUse(http, tab))
            return TabNotFound();
        if (tab.Status != TabStatus.Open)
            return TabClosed();

        // A tab stays open while anything on it is unpaid.
        if (tab.Lines.Any(l => l.Status == TabLineStatus.Open))
            return Results.Conflict(new
            {
                title = "This tab still has items to pay. Pay them, or ask an administrator to void them.",
            });

        // One timestamp serves both room settlement and ClosedAt.
        var now = DateTimeOffset.UtcNow;

        // Any room hire on the tab is settled before it closes.
        var roomError = await RoomTabs.SettleOnCloseAsync(db, tab, now, false, ct);
        // A room error returns before the tab's status changes.
        if (roomError is not null)
            return Results.Conflict(new { title = roomError });

        tab.Status = TabStatus.Closed;
        tab.ClosedAt = now;
        await db.SaveChangesAsync(ct);

        return Results.Ok(await ToResponseAsync(db, tab, ct));
    }

    static async Task<IResult> LeftUnpaidAsync(
        Guid id, LeftUnpaidRequest request, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        // Waiters get 403. Other roles may mark any tab, and no MayUse check follows.
        if (CurrentUser.IsWaiter(http))
            return Results.Json(new { title = "Ask the bartender to mark this tab." }, statusCode: 403);

        var note = Clean(request.Note);
        if (note is null)
            return Invalid("note", "Say what happened, e.g. left around 22:30.");
        if (note.Length > BarTab.NoteMaxLength)
            return Invalid("note", "At most 300 characters.");

        var tab = await LoadTabAsync(db, id, track: true, ct);
        if (tab is null)
            return TabNotFound();
        if (tab.Status != TabStatus.Open)
            return TabClosed();

        // Open lines are listed once so the empty check and the loop below see the same lines.
        var open = tab.Lines.Where(l => l.Status == TabLineStatus.Open).ToList();
        if (open.Count == 0)
            return Results.Conflict(new { title = "Everything on this tab is paid. Close it instead." });

        var now = DateTimeOffset.UtcNow;
        // Only open lines become LeftUnpaid; paid and void lines keep their status, and
        // ReopenTabAsync turns exactly these lines back.
        foreach (var line in open)
            line.Status = TabLineStatus.LeftUnpaid;

        tab.LeftUnpaidAt = now;
        tab.LeftUnpaidByUserId = CurrentUser.Id(http);
        tab.LeftUnpaidNote = note;
        tab.Status = TabStatus.Closed;
        tab.ClosedAt = now;

        await db.SaveChangesAsync(ct);
        return Results.Ok(await ToResponseAsync(db, tab, ct));
    }

    /// <summary>
    /// Opens a closed tab again, within <see cref="ReopenWithin"/> of its close. Lines left unpaid
    /// by a walkout go back to open, so they can be paid after all.
    /// </summary>
    static async Task<IResult> ReopenTabAsync(Guid id, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        var tab = await LoadTabAsync(db, id, track: true, ct);
        if (tab is null || !MayUse(http, tab))
            return TabNotFound();
        if (tab.Status != TabStatus.Closed)
            return Results.Conflict(new { title = "This tab is open already." });
        // For example, a tab closed 13 hours ago exceeds ReopenWithin (12 hours) and is refused. A
        // tab with no ClosedAt skips the check.
        if (tab.ClosedAt is { } closedAt && DateTimeOffset.UtcNow - closedAt > ReopenWithin)
            return Results.Conflict(new { title = $"A tab can only be reopened within {ReopenWithin.TotalHours:0} hours of closing." });

        // Only LeftUnpaid lines return to Open; paid and void lines stay as they are.
        foreach (var line in tab.Lines.Where(l => l.Status == TabLineStatus.LeftUnpaid))
            line.Status = TabLineStatus.Open;
        // The walkout details are cleared together with the closed state.
        tab.LeftUnpaidAt = null;
        tab.LeftUnpaidByUserId = null;
        tab.LeftUnpaidNote = null;
        tab.Status = TabStatus.Open;
        tab.ClosedAt = null;

        await db.SaveChangesAsync(ct);
        return Results.Ok(await ToResponseAsync(db, tab, ct));
    }

    /// <summary>
    /// Fills in a tab from the request, against the database.
    /// </summary>
    static async Task<IResult?> ApplyTabAsync(
        BarTab tab, Guid? tableId, string? nameText, string? noteText,
        DaltanoDbContext db, CancellationToken ct)
    {
        var name = Clean(nameText);
        var note = Clean(noteText);

        // A tab needs a table or a name; a name that is only whitespace counts as none after
        // Clean.
        if (tableId is null && name is null)
            return Invalid("name", "Choose a table or type a name for the tab.");
        if (name is not null && name.Length > BarTab.NameMaxLength)
            return Invalid("name", "Name must be at most 80 characters.");
        if (note is not null && note.Length > BarTab.NoteMaxLength)
            return Invalid("note", "Note must be at most 300 characters.");

        // The table must exist and be active.
        if (tableId is not null && !await db.BarTables.AnyAsync(t => t.Id == tableId && t.IsActive, ct))
            return Invalid("tableId", "The table does not exist or is not in use.");

        // Moving off a room still being hired is refused, and a room for hire
        // can only take a tab when no other tab or upcoming booking holds it.
        if (tableId != tab.TableId)
        {
            // This is reached only when the table changes, so saving a tab on its current table
            // skips every room check.
            var now = DateTimeOffset.UtcNow;
            // Leaving counts only when the old table is a room, its clock has started and it has
            // not been charged.
            if (tab.TableId is { } oldTable
                && tab.RoomStartedAt is not null && tab.RoomChargedAt is null
                && await db.BarRooms.AnyAsync(r => r.TableId == oldTable, ct))
                return Results.Conflict(new { title = "This tab is using a room for hire. Pay it there; open a new tab for the other table." });

            if (tableId is { } newTable
                && await db.BarRooms.AnyAsync(r => r.TableId == newTable, ct))
            {
                // The tab being edited is excluded, so it never conflicts with itself.
                if (await db.BarTabs.AnyAsync(t => t.TableId == newTable
                        && t.Status == TabStatus.Open && t.Id != tab.Id, ct))
                    return Results.Conflict(new { title = "That room is in use by another tab." });

                // A booking blocks when it is booked, starts within the next hour and has not yet
                // ended. At 20:00, a 20:45–22:00 booking blocks, but one starting at 21:30 does
                // not.
                var booking = await db.BarRoomBookings.AsNoTracking()
                    .Where(b => b.TableId == newTable && b.Status == BookingStatus.Booked
                        && b.StartsAt <= now.AddHours(1) && b.EndsAt > now)
                    .FirstOrDefaultAsync(ct);
                // The start time is shown in the server's local time zone.
                if (booking is not null)
                    return Results.Conflict(new
                    {
                        title = $"That room is booked by {booking.CustomerName} from {booking.StartsAt.ToLocalTime():HH:mm}. "
                            + "Check the booking in from Rooms instead.",
                    });

                // The room's clock starts when the tab first sits there.
                tab.RoomStartedAt ??= now;
            }
        }

        // Fields are set only after every check passes, so a refused request leaves the tab as it
        // was.
        tab.TableId = tableId;
        tab.Name = name;
        tab.Note = note;
        return null;
    }

    // -------------------------------------------------------------- Rounds etc.

    /// <summary>
    /// Adds a round. Everything is locked, re-priced and stock-checked inside one
    /// transaction so two sales cannot both take the last stock.
    /// </summary>
    internal static async Task<IResult> AddRoundAsync(
        Guid id, AddRoundRequest request, HttpContext http, DaltanoDbContext db, BarPricing pricing,
        CancellationToken ct)
    {
        // A null list counts as empty.
        var lineRequests = request.Lines ?? [];
        var errors = new Dictionary<string, string[]>();

        if (lineRequests.Count == 0)
            errors["lines"] = ["Add at least one item."];
        else if (lineRequests.Count > MaxRoundLines)
            errors["lines"] = [$"A round can have at most {MaxRoundLines} lines."];

        // Every line is checked, with errors keyed by index such as "lines[2].quantity", so one
        // response lists all problems. This pass needs no database.
        for (var i = 0; i < lineRequests.Count; i++)
        {
            var line = lineRequests[i];
            if (line.ProductId is null)
                errors[$"lines[{i}].productId"] = ["Product is required."];
            if (line.Quantity is null or <= 0)
                errors[$"lines[{i}].quantity"] = ["Quantity must be more than zero."];
            else if (!Money.HasAtMostThreeDecimals(line.Quantity.Value))
                errors[$"lines[{i}].quantity"] = ["Quantity can have at most 3 decimal places."];

            var note = Clean(line.Note);
            if (note is not null && note.Length > BarTabLine.NoteMaxLength)
                errors[$"lines[{i}].note"] = ["Note must be at most 200 characters."];
        }

        if (errors.Count > 0)
            return Results.ValidationProblem(errors);

        // The shop scope is resolved before the transaction begins.
        var (shopId, scopeProblem) = await ShopContext.ForWriteAsync(http, db, ct);
        if (scopeProblem is not null)
            return scopeProblem;

        // The await using disposes the transaction on every early return. Disposing it without
        // CommitAsync rolls it back, so a refused round writes nothing.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);

        // The lock comes before the load, so the lines read below include any round another
        // request committed while this one waited. The round number computed from them therefore
        // cannot repeat.
        await LockTabAsync(db, id, ct);
        var tab = await LoadTabAsync(db, id, track: true, ct);

        if (tab is null || !MayUse(http, tab))
            return TabNotFound();
        if (tab.Status != TabStatus.Open)
            return TabClosed();

        // ProductId is non-null here because the first validation pass returned on any missing id.
        var productIds = lineRequests.Select(l => l.ProductId!.Value).Distinct().ToList();
        // Links are keyed by the borrowing product, and each value carries the SourceProductId it
        // draws from.
        var links = await BarStock.GetLinksAsync(db, productIds, ct);

        // Locked in id order so two concurrent sales cannot deadlock. A product
        // that borrows its stock locks the product it borrows from.
        await StockLevels.LockProductsAsync(
            db, productIds.Concat(links.Values.Select(l => l.SourceProductId)), ct);

        // Products are read after their stock rows are locked.
        var products = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        // One timestamp drives pricing, line ids, AddedAt and the stock movements.
        var now = DateTimeOffset.UtcNow;

        // What is on now sets the bar price; what has just ended sets a grace
        // round's, so a drink ordered as the hour ends is not charged standard.
        var rulesNow = await pricing.ActiveRulesAsync(db, now, false, ct);
        // Grace rules are looked up only when some line asks for happy-hour pricing; otherwise
        // both rule sets are the same list.
        var rulesGrace = lineRequests.Any(l => l.HappyHour == true)
            ? await pricing.ActiveRulesAsync(db, now, true, ct)
            : rulesNow;
        // Existing lines in rounds 1 and 2 give round 3; an empty tab starts at round 1.
        var round = tab.Lines.Count == 0 ? 1 : tab.Lines.Max(l => l.Round) + 1;
        var userId = CurrentUser.Id(http);

        // All line ids share the timestamp now. Sorting them and handing them out by index gives
        // line i the i-th smallest id, which the final ThenBy(Id) in ToResponseAsync uses to keep
        // request order. Picked options are keyed by line index too, and ResolveAsync writes its
        // own problems into errors.
        var newLines = new List<BarTabLine>();
        // Rising ids keep the round's lines in the order they were rung up (see ToResponseAsync).
        var lineIds = lineRequests.Select(_ => Guid.CreateVersion7(now)).Order().ToList();

        // The options picked for each line.
        var picked = await BarChoices.ResolveAsync(
            db,
            lineRequests.Select(l => (l.ProductId!.Value, l.Choices)).ToList(),
            errors, "lines", ct);

        // A failing line is skipped with an error while the loop goes on, so all line problems are
        // reported together.
        for (var i = 0; i < lineRequests.Count; i++)
        {
            var line = lineRequests[i];
            if (!products.TryGetValue(line.ProductId!.Value, out var product))
            {
                errors[$"lines[{i}].productId"] = ["Product not found."];
                continue;
            }

            if (!product.IsActive)
            {
                errors[$"lines[{i}].productId"] = [$"\"{product.Name}\" is inactive and cannot be sold."];
                continue;
            }

            // PriceFor returns the unit price and whether a happy-hour rule set it.
            var (price, happy) = BarPricing.PriceFor(product, line.HappyHour, rulesNow, rulesGrace);
            // chosen is null when nothing was resolved for the line; then no extra price is added
            // and Choices stays null.
            var chosen = picked.GetValueOrDefault(i);

            newLines.Add(new BarTabLine
            {
                Id = lineIds[i],
                TabId = tab.Id,
                ProductId = product.Id,
                ProductName = product.Name,
                Quantity = line.Quantity!.Value,

                // Picked options add their extra price.
                UnitPrice = price + (chosen?.ExtraPrice ?? 0),
                IsHappyHour = happy,
                Note = Clean(line.Note),
                Choices = chosen?.Text,
                Round = round,
                AddedAt = now,
                AddedByUserId = userId,
            });
        }

        // Service items only move stock when they take it from another product.
        var needed = BarStock.ToStock(
            newLines.Where(l => !products[l.ProductId].IsService || links.ContainsKey(l.ProductId))
                .Select(l => (l.ProductId, l.Quantity)),
            links);

        // needed holds a quantity per stock-holding product, built by BarStock.ToStock from the
        // links; a service item without a link adds nothing. The check runs while the stock rows
        // are still locked.
        if (await StockErrorsAsync(db, needed, shopId, ct) is { Length: > 0 } stockErrors)
            errors["stock"] = stockErrors;

        // Any error from the lines, the choices or the stock returns here, before anything is
        // added, and the transaction rolls back.
        if (errors.Count > 0)
            return Results.ValidationProblem(errors);

        foreach (var line in newLines)
        {
            // Lines go into tab.Lines as well, so ToResponseAsync sees them without reloading the
            // tab.
            tab.Lines.Add(line);
            db.BarTabLines.Add(line);
        }

        // Each stock product gets one Sale movement with a negative quantity; a need of 3 is
        // recorded as -3.
        foreach (var (productId, quantityIssued) in needed)
        {
            db.StockMovements.Add(new StockMovement
            {
                Id = Guid.CreateVersion7(),
                ProductId = productId,
                Type = StockMovementType.Sale,
                ReasonCode = StockReasons.Sale.Code,
                Reason = $"Tab {tab.Number}",
                Quantity = -quantityIssued,
                TabId = tab.Id,
                ShopId = shopId,
                UserId = userId,
                CreatedAt = now,
            });
        }

        // This save happens before the kitchen ticket is built, while the transaction is still
        // open.
        await db.SaveChangesAsync(ct);

        // The kitchen ticket is added in the same transaction, so a failed save
        // cannot leave a ticket behind.
        var kitchen = await KitchenOrders.AddAsync(db, KitchenOrderKind.Table,
            Title(tab.Number, tab.Table?.Name, tab.Name), null, null, tab.Id, round,
            null, shopId, userId, now, newLines.Select(l => new KitchenItem(l.ProductId, l.ProductName, l.Quantity, l.Choices, l.Note)).ToList(), ct);
        // A null result means no ticket was created, so the second save is skipped.
        if (kitchen is not null)
            await db.SaveChangesAsync(ct);

        await transaction.CommitAsync(ct);

        // The response is built after commit. Only lines whose ids were created here go into the
        // round's list, and the kitchen number is null when no ticket was made.
        var response = await ToResponseAsync(db, tab, ct);
        var added = newLines.Select(l => l.Id).ToHashSet();
        return Results.Ok(new RoundResponse(
            response, round, response.Lines.Where(l => added.Contains(l.Id)).ToList(), kitchen?.Number));
    }

    /// <summary>Moves some of a line onto a new line of its own, so the money can be split.</summary>
    static async Task<IResult> SplitLineAsync(
        Guid id, Guid lineId, SplitLineRequest request, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        // Splits use the same transaction-then-lock order as rounds and voids, so operations on
        // one tab run one after another.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);

        await LockTabAsync(db, id, ct);
        var tab = await LoadTabAsync(db, id, track: true, ct);

        if (tab is null || !MayUse(http, tab))
            return TabNotFound();

        var line = tab.Lines.FirstOrDefault(l => l.Id == lineId);
        // Only open lines can be split; paid, void and left-unpaid lines are refused.
        if (line is null || line.Status != TabLineStatus.Open)
            return Results.Conflict(new { title = "Only unpaid items can be split." });

        // The quantity must be strictly between zero and the line's quantity, with at most three
        // decimals. A line of 3 can split off 1 or 2.5, but not 0, 3 or 0.0001.
        if (request.Quantity is not { } qty || qty <= 0 || qty >= line.Quantity
            || !Money.HasAtMostThreeDecimals(qty))
            return Invalid("quantity", $"Choose a quantity between 0 and {line.Quantity:0.###}.");

        // The two lines together keep the original quantity at the same unit price, so no stock
        // movement is needed.
        line.Quantity -= qty;
        // Round, AddedAt, price and notes are copied so the new part sorts with its round; only Id
        // and Quantity differ from the original.
        var split = new BarTabLine
        {
            Id = Guid.CreateVersion7(),
            TabId = tab.Id,
            ProductId = line.ProductId,
            ProductName = line.ProductName,
            Quantity = qty,
            UnitPrice = line.UnitPrice,
            IsHappyHour = line.IsHappyHour,
            Note = line.Note,
            Choices = line.Choices,
            Round = line.Round,
            AddedAt = line.AddedAt,
            AddedByUserId = line.AddedByUserId,
        };
        tab.Lines.Add(split);
        db.BarTabLines.Add(split);

        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return Results.Ok(await ToResponseAsync(db, tab, ct));
    }

    /// <summary>
    /// Voids a line that was rung up in error and puts the stock back. Needs the
    /// VoidTabItems permission.
    /// </summary>
    static async Task<IResult> VoidLineAsync(
        Guid id, Guid lineId, VoidLineRequest request, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        // The reason is validated before the transaction begins.
        var reason = Clean(request.Reason);
        if (reason is null)
            return Invalid("reason", "Give a reason, e.g. \"Wrong drink\" or \"Spilled\".");
        if (reason.Length > BarTabLine.VoidReasonMaxLength)
            return Invalid("reason", "Reason must be at most 200 characters.");

        await using var transaction = await db.Database.BeginTransactionAsync(ct);

        await LockTabAsync(db, id, ct);
        var tab = await LoadTabAsync(db, id, track: true, ct);

        if (tab is null)
            return TabNotFound();

        var line = tab.Lines.FirstOrDefault(l => l.Id == lineId);
        // Only open lines can be voided.
        if (line is null || line.Status != TabLineStatus.Open)
            return Results.Conflict(new { title = "Only unpaid items can be voided." });

        var now = DateTimeOffset.UtcNow;
        var userId = CurrentUser.Id(http);

        line.Status = TabLineStatus.Void;
        line.VoidReason = reason;
        line.VoidedAt = now;
        line.VoidedByUserId = userId;

        // The product decides whether stock went out, using the same test as AddRoundAsync's stock
        // filter.
        var product = await db.Products.AsNoTracking()
            .FirstAsync(p => p.Id == line.ProductId, ct);
        var links = await BarStock.GetLinksAsync(db, [line.ProductId], ct);

        // Stock taken from another product goes back to that product.
        if (!product.IsService || links.Count > 0)
        {
            // A positive Adjustment per stock product mirrors the negative Sale movements a round
            // writes. For a linked product, the units go back to its source.
            foreach (var (productId, units) in BarStock.ToStock([(line.ProductId, line.Quantity)], links))
            {
                db.StockMovements.Add(new StockMovement
                {
                    Id = Guid.CreateVersion7(),
                    ProductId = productId,
                    Type = StockMovementType.Adjustment,
                    ReasonCode = StockReasons.TabVoid.Code,
                    Reason = $"Tab {tab.Number}: {reason}",
                    Quantity = units,
                    TabId = tab.Id,
                    ShopId = tab.ShopId,
                    UserId = userId,
                    CreatedAt = now,
                });
            }
        }

        // Voiding the last open line closes the tab, once any room hire on it
        // is settled.
        if (tab.Lines.All(l => l.Status != TabLineStatus.Open))
        {
            // This is reached when no line is left open. If settlement reports an error, the tab
            // stays open and the void is still saved.
            var roomError = await RoomTabs.SettleOnCloseAsync(db, tab, now, false, ct);
            if (roomError is null)
            {
                tab.Status = TabStatus.Closed;
                tab.ClosedAt = now;
            }
        }

        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return Results.Ok(await ToResponseAsync(db, tab, ct));
    }

    /// <summary>
    /// The lock on the tab's row lasts until the surrounding transaction ends, so another request
    /// locking the same tab waits. The interpolated id is sent as a SQL parameter.
    /// </summary>
    internal static Task LockTabAsync(DaltanoDbContext db, Guid id, CancellationToken ct)
        => db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT 1 FROM bar_tabs WHERE \"Id\" = {id} FOR UPDATE", ct);

    /// <summary>
    /// Table and Lines load through separate queries. The read is untracked for display, or tracked
    /// when the caller changes the tab.
    /// </summary>
    static Task<BarTab?> LoadTabAsync(DaltanoDbContext db, Guid id, bool track, CancellationToken ct)
    {
        IQueryable<BarTab> query = db.BarTabs
            .Include(t => t.Table)
            .Include(t => t.Lines)
            .AsSplitQuery();

        return (track ? query : query.AsNoTracking()).FirstOrDefaultAsync(t => t.Id == id, ct);
    }

    /// <summary>
    /// The tab as the client shows it: each line with who added it and the station its category
    /// prints to; Total is what is still to pay, PaidTotal what is paid; a room still being hired
    /// carries its charge as it stands now.
    /// </summary>
    internal static async Task<TabResponse> ToResponseAsync(DaltanoDbContext db, BarTab tab, CancellationToken ct)
    {
        // Stations come through each product's category; a product whose category has no station
        // row shows None.
        var productIds = tab.Lines.Select(l => l.ProductId).Distinct().ToList();
        var stations = await (from p in db.Products.AsNoTracking()
                              join s in db.BarCategoryStations.AsNoTracking() on p.CategoryId equals s.CategoryId
                              where productIds.Contains(p.Id)
                              select new { p.Id, s.Station })
            .ToDictionaryAsync(x => x.Id, x => x.Station, ct);
        // The opener is appended so a single query covers every name.
        var names = await UserNamesAsync(db, tab.Lines.Select(l => l.AddedByUserId).Append(tab.OpenedByUserId), ct);

        // Lines are ordered by round, then AddedAt, then id. Lines of one round share AddedAt, so
        // their ids keep the rung-up order, and a split part, with its later id, follows the
        // round's original lines.
        var lines = tab.Lines
            .OrderBy(l => l.Round).ThenBy(l => l.AddedAt).ThenBy(l => l.Id)
            .Select(l => new TabLineResponse(
                l.Id, l.ProductId, l.ProductName, l.Quantity, l.UnitPrice, l.LineTotal, l.IsHappyHour, l.Note, l.Round,
                l.Status.ToString(), l.AddedAt, Name(names, l.AddedByUserId) ?? "",
                stations.GetValueOrDefault(l.ProductId, PrintStation.None).ToString(), l.SaleId, l.VoidReason, l.Choices))
            .ToList();

        // A room charge is shown only for open tabs, priced as of now.
        var room = tab.Status == TabStatus.Open ? await RoomPricing.ForTabAsync(db, tab, DateTimeOffset.UtcNow, ct) : null;
        var tableName = tab.Table?.Name;
        // Total sums the Open lines and PaidTotal the Paid lines; void and left-unpaid lines count
        // in neither.
        return new TabResponse(
            tab.Id, tab.Number, tab.TableId, tableName, tab.Name, Title(tab.Number, tableName, tab.Name), tab.Note,
            tab.Status.ToString(), tab.OpenedAt, Name(names, tab.OpenedByUserId) ?? "", tab.ClosedAt,
            tab.Lines.Where(l => l.Status == TabLineStatus.Open).Sum(l => l.LineTotal),
            tab.Lines.Where(l => l.Status == TabLineStatus.Paid).Sum(l => l.LineTotal),
            lines, room is not null, room?.Explanation, room?.Charge, tab.RegularCode);
    }

    /// <summary>
    /// Returns one message per short product; an empty array lets the sale go ahead.
    /// </summary>
    internal static async Task<string[]> StockErrorsAsync(
        DaltanoDbContext db, Dictionary<Guid, decimal> needed, Guid? shopId, CancellationToken ct)
    {
        if (needed.Count == 0)
            return [];

        // With no settings row the value is false, and stock is not enforced.
        var enforce = await db.BusinessSettings.AsNoTracking()
            .Where(s => s.Id == BusinessSettings.SingletonId)
            .Select(s => s.StopSalesWhenOutOfStock)
            .FirstOrDefaultAsync(ct);

        if (!enforce)
            return [];

        var onHand = await StockLevels.GetOnHandAsync(db, needed.Keys, shopId, ct);
        // Having exactly enough is fine: 2 on hand and 2 needed passes, while 1.5 on hand and 2
        // needed gives "1.5 on hand, 2 needed".
        var shortages = needed.Where(n => onHand[n.Key] < n.Value).ToList();

        if (shortages.Count == 0)
            return [];

        var ids = shortages.Select(n => n.Key).ToList();
        var names = await db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        return shortages
            .Select(n => $"Not enough stock for \"{names.GetValueOrDefault(n.Key, "?")}\": "
                         + $"{onHand[n.Key]:0.###} on hand, {n.Value:0.###} needed.")
            .ToArray();
    }

    static async Task<Dictionary<Guid, string>> UserNamesAsync(
        DaltanoDbContext db, IEnumerable<Guid?> ids, CancellationToken ct)
    {
        // Null ids are dropped and duplicates removed; with no ids left, nothing is queried.
        var distinct = ids.OfType<Guid>().Distinct().ToList();
        if (distinct.Count == 0)
            return [];

        return await db.Users.AsNoTracking()
            .Where(u => distinct.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.DisplayName, ct);
    }

    /// <summary>
    /// Returns null when the id is null or names no loaded user.
    /// </summary>
    static string? Name(Dictionary<Guid, string> names, Guid? id)
        => id is Guid g && names.TryGetValue(g, out var name) ? name : null;

    /// <summary>What the tab is called in lists and on tickets: table first, name, else number.</summary>
    public static string Title(long number, string? tableName, string? name)
        => (tableName, name) switch
        {
            ({ } t, { } n) => $"{t}, {n}",
            ({ } t, _) => t,
            (_, { } n) => n,
            _ => $"Tab {number}",
        };

    /// <summary>
    /// Null or whitespace-only input becomes null. Otherwise the text is split on the space
    /// character only, which trims the ends and collapses runs, so "  Table   4 " gives "Table 4";
    /// tabs and line breaks are kept.
    /// </summary>
    static string? Clean(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? null
            : string.Join(' ', value.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Builds a single-field validation problem, the same shape as the multi-field error
    /// dictionaries.
    /// </summary>
    static IResult Invalid(string field, string message)
        => Results.ValidationProblem(new Dictionary<string, string[]> { [field] = [message] });

    /// <summary>
    /// Staff (any role but waiter) can see and change any tab. A waiter can only
    /// see and change the tabs they opened themselves.
    /// </summary>
    internal static bool MayUse(HttpContext http, BarTab tab)
        => !CurrentUser.IsWaiter(http) || tab.OpenedByUserId == CurrentUser.Id(http);

    /// <summary>
    /// Hands an open tab to another active user by rewriting OpenedByUserId, the field that
    /// GetTabsAsync and MayUse check for waiters, so the tab moves onto the new user's pad.
    /// </summary>
    static async Task<IResult> MoveTabAsync(
        Guid id, MoveTabRequest request, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        if (CurrentUser.IsWaiter(http))
            return Results.Json(new { title = "Ask the bartender to move this tab." }, statusCode: 403);

        var tab = await LoadTabAsync(db, id, track: true, ct);
        if (tab is null)
            return TabNotFound();
        if (tab.Status != TabStatus.Open)
            return TabClosed();

        // A null id, an unknown id and an inactive user all get the same error.
        var user = request.UserId is Guid uid
            ? await db.Users.FirstOrDefaultAsync(u => u.Id == uid && u.IsActive, ct)
            : null;
        if (user is null)
            return Invalid("userId", "Choose an active member of staff.");

        tab.OpenedByUserId = user.Id;
        await db.SaveChangesAsync(ct);
        return Results.Ok(await ToResponseAsync(db, tab, ct));
    }

    /// <summary>
    /// This also answers when MayUse refuses, so a waiter cannot tell another's tab from a missing
    /// one.
    /// </summary>
    static IResult TabNotFound() => Results.NotFound(new { title = "Tab not found." });

    static IResult TabClosed()
        => Results.Conflict(new { title = "This tab is already closed." });
}
