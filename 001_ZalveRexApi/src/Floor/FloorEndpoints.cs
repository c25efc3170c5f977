/*
 * Runs the shop-floor workflow under /floor. Staff look products up with their stock and send
 * either single reports or whole shelf counts. A manager holding ApproveFloorReports approves or
 * rejects them and reads a loss summary. Each report is saved as an Open FloorReport. Approving
 * one whose ChangesStock holds adds a signed StockMovement, and on-hand figures are sums of
 * movements, so they follow. Rejecting only closes the report. Every handler that returns reports
 * shapes them through ToResponseAsync, which adds names and an estimated value.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using ZalveRex.Api.Data;
using ZalveRex.Api.Inventory;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Floor;

public static class FloorEndpoints
{
    /// <summary>
    /// Only approve, reject and losses carry the permission policy here. The list, summary and
    /// photo handlers instead narrow what a caller without ApproveFloorReports sees by checking
    /// CurrentUser.Has themselves.
    /// </summary>
    public static IEndpointRouteBuilder MapFloorEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/floor");

        // Anyone may look up and report
        group.MapGet("/products", FindProductsAsync);
        group.MapPost("/reports", SendReportAsync);
        group.MapPost("/counts", SendCountAsync);
        group.MapGet("/reports", GetReportsAsync);
        group.MapGet("/reports/summary", GetSummaryAsync);
        group.MapGet("/reports/{id:guid}/photo", GetPhotoAsync);

        // The manager's answer
        group.MapPost("/reports/{id:guid}/approve", ApproveAsync)
            .RequireAuthorization(AuthPolicies.Permission("ApproveFloorReports"));
        group.MapPost("/reports/{id:guid}/reject", RejectAsync)
            .RequireAuthorization(AuthPolicies.Permission("ApproveFloorReports"));

        // The shrink report
        group.MapGet("/losses", GetLossesAsync)
            .RequireAuthorization(AuthPolicies.Permission("ApproveFloorReports"));

        return app;
    }

    // ---------------- Looking a product up (catalog, with a shop's stock beside it) ----------------

    private static async Task<IResult> FindProductsAsync(
        string? q,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        // An empty or blank query returns an empty list rather than the whole catalog.
        var text = (q ?? "").Trim();
        if (text.Length == 0) return Results.Ok(Array.Empty<FloorProductResponse>());

        // Catalog lookup: a barcode or SKU is exact; a ".12" typing pins a product number
        IQueryable<Catalog.Product> query = db.Products.AsNoTracking();
        // ".12" parses to 12 and pins ProductNumber 12 exactly. ".abc" fails the parse and falls
        // through to the barcode/SKU and name search as plain text.
        if (text.StartsWith('.') && long.TryParse(text[1..], out var number))
        {
            query = query.Where(p => p.ProductNumber == number);
        }
        else
        {
            // A tag or a scanner reading gives the number, the barcode or the SKU: try those first
            var exact = await query.Where(p => p.Barcode == text || p.Sku == text).Select(p => p.Id).ToListAsync(ct);
            if (exact.Count > 0)
            {
                query = query.Where(p => exact.Contains(p.Id));
            }
            else
            {
                // Otherwise a name may be typed part way (case does not matter)
                var pattern = $"%{text.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_")}%";
                query = query.Where(p => EF.Functions.ILike(p.Name, pattern, @"\"));
            }
        }

        // Active products sort before inactive ones, then by name, and at most 20 come back. Those
        // 20 ids bound the stock and open-report queries below.
        var products = await query.OrderByDescending(p => p.IsActive).ThenBy(p => p.Name).Take(20)
            .Select(p => new { p.Id, p.ProductNumber, p.Name, p.Sku, p.Barcode, p.UnitPrice, Category = p.Category!.Name, p.IsService, p.IsActive })
            .ToListAsync(ct);

        var ids = products.Select(p => p.Id).ToList();
        var shopId = ShopContext.From(http);

        // How much of each product this shop has on the shelf (an event log, so the sum is the number)
        var stock = await db.StockMovements.AsNoTracking()
            .Where(m => ids.Contains(m.ProductId))
            .GroupBy(m => new { m.ProductId, m.ShopId })
            .Select(g => new { g.Key.ProductId, g.Key.ShopId, OnHand = g.Sum(m => m.Quantity) })
            .ToListAsync(ct);
        // Sums the grouped movement rows for one product and shop. A pair with no movements yields
        // 0. A null shop matches movements with no shop, which the response lists as "Main shop".
        decimal OnHand(Guid productId, Guid? shop) =>
            stock.Where(s => s.ProductId == productId && s.ShopId == shop).Sum(s => s.OnHand);

        var shops = await db.Shops.AsNoTracking().Where(s => s.IsActive).OrderBy(s => s.Name)
            .Select(s => new { s.Id, s.Name }).ToListAsync(ct);

        // Open reports on these products, so the PDA can say "a report is already waiting"
        var open = await db.FloorReports.AsNoTracking()
            .Where(r => ids.Contains(r.ProductId) && r.ShopId == shopId && r.Status == FloorReportStatus.Open
                     && (r.Kind == FloorReportKind.MissingTag || r.Kind == FloorReportKind.EmptyShelf))
            .Select(r => new { r.ProductId, r.Kind })
            .ToListAsync(ct);

        // The per-shop list is empty when no active shop exists. Otherwise the "Main shop" entry
        // comes first, then each active shop in name order. The two flags say whether the caller's
        // shop already has an open MissingTag or EmptyShelf report for the product.
        return Results.Ok(products.Select(p => new FloorProductResponse(
            p.Id, p.ProductNumber, p.Name, p.Sku, p.Barcode, p.UnitPrice, p.Category, p.IsService, p.IsActive,
            OnHand(p.Id, shopId),
            shops.Count == 0 ? Array.Empty<ShopStockResponse>() : (IReadOnlyList<ShopStockResponse>)
                [new ShopStockResponse(null, "Main shop", OnHand(p.Id, null)), ..shops.Select(s => new ShopStockResponse(s.Id, s.Name, OnHand(p.Id, s.Id)))],
            open.Any(o => o.ProductId == p.Id && o.Kind == FloorReportKind.MissingTag),
            open.Any(o => o.ProductId == p.Id && o.Kind == FloorReportKind.EmptyShelf))).ToList());
    }

    // ---------------- Reporting ----------------

    private static async Task<IResult> SendReportAsync(
        SendFloorReportRequest request,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        var errors = new Dictionary<string, string[]>();
        // IsDefined is needed because Enum.TryParse also accepts numeric strings such as "99".
        // Count is refused here because counts arrive through /counts with a system quantity.
        if (!Enum.TryParse<FloorReportKind>(request.Kind, ignoreCase: true, out var kind) || !Enum.IsDefined(kind) || kind == FloorReportKind.Count)
            errors["kind"] = ["Choose what happened: Damaged, Expired, Missing, Found, MissingTag or EmptyShelf."];

        // Damaged, Expired, Missing and Found count how many; the rest are reported as they stand
        var needsQuantity = kind is FloorReportKind.Damaged or FloorReportKind.Expired or FloorReportKind.Missing or FloorReportKind.Found;
        // The quantity must be above 0, at most 100000, with no more than three decimals. For
        // example, 2.5 passes while 0 and 0.0005 fail.
        if (needsQuantity && !(request.Quantity is > 0 and <= 100000 && Money.HasAtMostThreeDecimals(request.Quantity!.Value)))
            errors["quantity"] = ["Enter how many."];

        // A photo that is not valid base64 gets one error. A decoded photo that is too large or
        // not JPEG/PNG overwrites it with the size-and-format message.
        byte[]? photo = null;
        if (!string.IsNullOrWhiteSpace(request.PhotoBase64))
        {
            try { photo = Convert.FromBase64String(request.PhotoBase64); }
            catch (FormatException) { errors["photo"] = ["The photo could not be read."]; }
            if (photo is not null && (photo.Length > FloorReport.MaxPhotoBytes || !IsJpegOrPng(photo)))
                errors["photo"] = ["The photo must be a JPEG or PNG under 400 KB."];
        }

        // The shop is resolved before the collected errors are returned, so a shop error answers
        // first even when the input is also invalid.
        var (shopId, shopError) = await ShopContext.ForWriteAsync(http, db, ct);
        if (shopError is not null) return shopError;

        // A missing ProductId leaves product null, and it is reported the same way as an unknown
        // id.
        var product = request.ProductId is { } pid
            ? await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == pid, ct)
            : null;
        if (product is null) errors["productId"] = ["Product not found."];
        else if (product.IsService && needsQuantity) errors["productId"] = ["This is a service; it has no stock."];

        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // Tag and shelf reports carry no quantity, so a second one while one is open would add
        // nothing. The open report is returned with 200 and nothing is saved.
        if (!needsQuantity)
        {
            // A report already open for the same product and kind is not sent twice
            var open = await db.FloorReports.FirstOrDefaultAsync(r =>
                r.ProductId == product!.Id && r.ShopId == shopId && r.Kind == kind && r.Status == FloorReportStatus.Open, ct);
            if (open is not null)
            {
                var existing = (await ToResponseAsync(db, [open], ct))[0];
                return Results.Ok(existing);
            }
        }

        // Name and unit price are copied at report time, so later catalog edits do not change this
        // report's value or the losses figures.
        var report = new FloorReport
        {
            Id = Guid.CreateVersion7(),
            ShopId = shopId,
            ProductId = product!.Id,
            ProductName = product.Name,
            UnitPrice = product.UnitPrice,
            Kind = kind,
            Quantity = needsQuantity ? request.Quantity!.Value : null,
            Note = Clip(request.Note),
            Photo = photo,
            Status = FloorReportStatus.Open,
            ReportedByUserId = CurrentUser.Id(http)!.Value,
            ReportedAt = DateTimeOffset.UtcNow
        };
        db.FloorReports.Add(report);
        await db.SaveChangesAsync(ct);

        var created = (await ToResponseAsync(db, [report], ct))[0];
        return Results.Created($"/floor/reports/{report.Id}", created);
    }

    // A count: every product on a shelf, one by one. The PDA says what the shelf holds; the manager checks the differences
    private static async Task<IResult> SendCountAsync(
        SendCountRequest request,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        // Lines without a ProductId are dropped before the 1 to 500 limit is checked.
        var items = (request.Items ?? []).Where(i => i.ProductId is not null).ToList();
        if (items.Count == 0 || items.Count > 500)
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["items"] = ["Count at least one product (at most 500 at a time)."] });
        // A null Counted fails the range pattern, so it is rejected along with negatives, values
        // over 1,000,000 and values with more than three decimals.
        if (items.Any(i => i.Counted is not (>= 0 and <= 1000000) || !Money.HasAtMostThreeDecimals(i.Counted!.Value)))
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["items"] = ["Every counted quantity must be 0 or more."] });

        var (shopId, shopError) = await ShopContext.ForWriteAsync(http, db, ct);
        if (shopError is not null) return shopError;

        var ids = items.Select(i => i.ProductId!.Value).Distinct().ToList();
        // Unknown ids and services drop out here and are skipped below without an error, so
        // "counted" can be lower than the number of lines sent.
        var products = await db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id) && !p.IsService)
            .ToDictionaryAsync(p => p.Id, ct);
        // The system quantity is read once for the whole batch and frozen into each report. The
        // manager later corrects stock by the difference as it stood at count time.
        var onHand = await StockLevels.GetOnHandAsync(db, products.Keys, shopId, ct);

        // One timestamp, reporter and note are shared by every report in the batch.
        var now = DateTimeOffset.UtcNow;
        var reporter = CurrentUser.Id(http)!.Value;
        var note = Clip(request.Note);
        var reports = new List<FloorReport>();
        // Several lines for the same product are summed into one report. Lines of 4 and 3 give a
        // single report with Quantity 7.
        foreach (var group in items.Where(i => products.ContainsKey(i.ProductId!.Value)).GroupBy(i => i.ProductId!.Value))
        {
            var p = products[group.Key];
            reports.Add(new FloorReport
            {
                Id = Guid.CreateVersion7(),
                ShopId = shopId,
                ProductId = p.Id,
                ProductName = p.Name,
                UnitPrice = p.UnitPrice,
                Kind = FloorReportKind.Count,
                Quantity = group.Sum(i => i.Counted!.Value),
                SystemQuantity = onHand[p.Id],
                Note = note,
                Status = FloorReportStatus.Open,
                ReportedByUserId = reporter,
                ReportedAt = now
            });
        }
        // The whole batch is saved in a single SaveChanges.
        db.FloorReports.AddRange(reports);
        await db.SaveChangesAsync(ct);

        // A product counted at 7 where the system says 10 counts as differing. These are the
        // reports the manager has to answer.
        var differing = reports.Count(r => r.Quantity != r.SystemQuantity);
        return Results.Ok(new
        {
            counted = reports.Count,
            differing,
            message = differing > 0
                ? $"{reports.Count} products counted; {differing} differ from the system. The manager will check them."
                : $"{reports.Count} products counted: all match the system."
        });
    }

    private static async Task<IResult> GetReportsAsync(
        string? status, string? kind, int? days,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        // PDA users are accountable: they see the reports they sent, and the manager sees all
        IQueryable<FloorReport> query = db.FloorReports.AsNoTracking();
        // Without the approve permission, a caller sees only the reports they sent.
        if (!CurrentUser.Has(http, "ApproveFloorReports"))
            query = query.Where(r => r.ReportedByUserId == CurrentUser.Id(http));

        // A status or kind that does not parse is ignored rather than rejected, so the list is
        // simply unfiltered on that field.
        if (Enum.TryParse<FloorReportStatus>(status, ignoreCase: true, out var s)) query = query.Where(r => r.Status == s);
        if (Enum.TryParse<FloorReportKind>(kind, ignoreCase: true, out var k)) query = query.Where(r => r.Kind == k);

        // Open ones always; the answered ones from the last N days
        if (s != FloorReportStatus.Open || status is null)
        {
            var since = DateTimeOffset.UtcNow.AddDays(-Math.Clamp(days ?? 30, 1, 366));
            query = query.Where(r => r.Status == FloorReportStatus.Open || r.ReportedAt >= since);
        }

        // Newest first, capped at 500 rows.
        var reports = await query.OrderByDescending(r => r.ReportedAt).Take(500).ToListAsync(ct);
        return Results.Ok(await ToResponseAsync(db, reports, ct));
    }

    // How many reports await the manager (the header badge, polled)
    private static async Task<IResult> GetSummaryAsync(HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        // Only open reports are counted. A kind with none open is absent from byKind rather than
        // shown as 0.
        IQueryable<FloorReport> query = db.FloorReports.AsNoTracking().Where(r => r.Status == FloorReportStatus.Open);
        if (!CurrentUser.Has(http, "ApproveFloorReports"))
            query = query.Where(r => r.ReportedByUserId == CurrentUser.Id(http));

        var byKind = await query.GroupBy(r => r.Kind)
            .Select(g => new { Kind = g.Key, Count = g.Count() })
            .ToListAsync(ct);
        return Results.Ok(new { total = byKind.Sum(x => x.Count), byKind = byKind.ToDictionary(x => x.Kind.ToString(), x => x.Count) });
    }

    // The photo is served separately so a page of reports stays light
    private static async Task<IResult> GetPhotoAsync(Guid id, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        // Only the photo bytes and reporter id are selected, so the rest of the row is not loaded.
        var report = await db.FloorReports.AsNoTracking().Where(r => r.Id == id)
            .Select(r => new { r.Photo, r.ReportedByUserId }).FirstOrDefaultAsync(ct);
        // Only the manager or the person who sent it may see it
        if (report?.Photo is null) return Results.NotFound(new { message = "No photo." });
        // A forbidden request gets the same 404 as a missing photo, so a caller cannot tell
        // whether another person's report has one.
        if (!CurrentUser.Has(http, "ApproveFloorReports") && report.ReportedByUserId != CurrentUser.Id(http))
            return Results.NotFound(new { message = "No photo." });

        // Only JPEG and PNG pass the check at upload, and of those only a PNG starts with 0x89, so
        // the first byte is enough to pick the content type.
        return Results.File(report.Photo, report.Photo[0] == 0x89 ? "image/png" : "image/jpeg");
    }

    // ---------------- Approving and rejecting ----------------

    private static async Task<IResult> ApproveAsync(
        Guid id,
        AnswerFloorReportRequest request,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        // Loaded with tracking because the status and answer fields are changed and saved below.
        var report = await db.FloorReports.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (report is null) return Results.NotFound(new { message = "Report not found." });
        // An answered report gives 409, for example "This report is already done." or "...already
        // rejected.".
        if (report.Status != FloorReportStatus.Open)
            return Results.Conflict(new { message = "This report is already " + report.Status.ToString().ToLowerInvariant() + "." });

        var now = DateTimeOffset.UtcNow;
        var me = CurrentUser.Id(http);
        decimal change;
        if (report.ChangesStock)
        {
            // Found adds, a count corrects by the difference, and the other kinds subtract. Found
            // 5 gives +5, Damaged 2 gives -2 (or -3 if the manager enters 3), and a count of 7
            // against 10 gives -3. A manager's quantity on a count is used as given, sign
            // included. Outside counts, a manager's quantity of 0 or less is rejected before
            // anything is written.
            change = report.Kind switch
            {
                // Found adds what was found; a count corrects by the difference
                FloorReportKind.Found => request?.Quantity ?? report.Quantity!.Value,
                FloorReportKind.Count => request?.Quantity ?? (report.Quantity!.Value - report.SystemQuantity!.Value),
                // Negative: what went missing (the manager may say more or less than the PDA did)
                _ => -(request?.Quantity ?? report.Quantity!.Value)
            };
            // Outside a count, a quantity given must be more than zero
            if (report.Kind != FloorReportKind.Count && request?.Quantity is <= 0)
                return Results.ValidationProblem(new Dictionary<string, string[]> { ["quantity"] = ["Enter how many."] });

            // Count, and any kind not listed, is booked as CountCorrection.
            var reason = report.Kind switch
            {
                FloorReportKind.Damaged => StockReasons.Damaged,
                FloorReportKind.Expired => StockReasons.Expired,
                FloorReportKind.Missing => StockReasons.Missing,
                FloorReportKind.Found => StockReasons.Found,
                _ => StockReasons.CountCorrection
            };

            // Who reported it, for the record
            var reporter = await db.Users.AsNoTracking().Where(u => u.Id == report.ReportedByUserId)
                .Select(u => u.DisplayName).FirstOrDefaultAsync(ct);
            // "?" stands in when the reporter's user row is not found.
            var by = reporter ?? "?";

            // A zero change writes no movement and leaves StockMovementId unset, as when a count
            // of 10 matches a system 10. The report is still closed as Done.
            if (change != 0m)
            {
                // The reason reads like "Reported by <name>: counted 7, system 10 (note)", clipped
                // to the movement's own limit. The 0.### format drops trailing zeros, so 7.500
                // prints as 7.5.
                var movement = new StockMovement
                {
                    Id = Guid.CreateVersion7(),
                    ProductId = report.ProductId,
                    Type = reason.Type,
                    ReasonCode = reason.Code,
                    Reason = Clip("Reported by " + by + (report.Kind == FloorReportKind.Count ? $": counted {report.Quantity:0.###}, system {report.SystemQuantity:0.###}" : "") + (report.Note is null ? "" : " (" + report.Note + ")"), StockMovement.ReasonMaxLength)!,
                    Quantity = change,
                    ShopId = report.ShopId,
                    UserId = me,
                    CreatedAt = now
                };
                db.StockMovements.Add(movement);
                // The movement and the report's new status are written by the one SaveChanges
                // below, so they are stored together.
                report.StockMovementId = movement.Id;
            }
            // Set for every stock-changing report, even when zero. The losses report skips the
            // zeros.
            report.AppliedQuantity = change;
        }

        // Tag and shelf reports reach here without any stock change; approving them only closes
        // them.
        report.Status = FloorReportStatus.Done;
        report.AnsweredByUserId = me;
        report.AnsweredAt = now;
        report.AnswerNote = Clip(request?.Note);

        await db.SaveChangesAsync(ct);

        var answered = (await ToResponseAsync(db, [report], ct))[0];
        return Results.Ok(answered);
    }

    /// <summary>
    /// Rejecting writes no movement and leaves AppliedQuantity null, so stock is untouched.
    /// </summary>
    private static async Task<IResult> RejectAsync(
        Guid id,
        AnswerFloorReportRequest request,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        var report = await db.FloorReports.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (report is null) return Results.NotFound(new { message = "Report not found." });
        if (report.Status != FloorReportStatus.Open)
            return Results.Conflict(new { message = "This report is already " + report.Status.ToString().ToLowerInvariant() + "." });

        report.Status = FloorReportStatus.Rejected;
        report.AnsweredByUserId = CurrentUser.Id(http);
        report.AnsweredAt = DateTimeOffset.UtcNow;
        report.AnswerNote = Clip(request?.Note);

        await db.SaveChangesAsync(ct);

        var answered = (await ToResponseAsync(db, [report], ct))[0];
        return Results.Ok(answered);
    }

    // ---------------- The shrink report ----------------

    private static async Task<IResult> GetLossesAsync(
        DateTimeOffset? from,
        DateTimeOffset? to,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        // Losses are in currency: what went missing or was damaged, valued at the price when reported
        var end = (to ?? DateTimeOffset.UtcNow).ToUniversalTime();
        // With neither bound given, the window is the three months before now. Both ends are
        // converted to UTC before comparing.
        var start = (from ?? end.AddMonths(-3)).ToUniversalTime();

        // Only approved reports that actually moved stock count, answered within [start, end).
        // Value is the applied quantity times the price at report time: -3 × 2.50 = -7.50.
        var reports = await db.FloorReports.AsNoTracking()
            .Where(r => r.Status == FloorReportStatus.Done && r.AppliedQuantity != null && r.AppliedQuantity != 0m
                     && r.AnsweredAt >= start && r.AnsweredAt < end)
            .Select(r => new { r.ProductId, r.ProductName, r.Kind, Quantity = r.AppliedQuantity!.Value, Value = r.AppliedQuantity!.Value * r.UnitPrice, r.ReportedByUserId, r.AnsweredAt })
            .ToListAsync(ct);
        // Reporter names are looked up once for the byPerson groups; an unknown id shows as "?".
        var userIds = reports.Select(r => r.ReportedByUserId).Distinct().ToList();
        var names = await db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.DisplayName, ct);

        // Loss is the sum of negative values and recovered the sum of positive ones. Groups sort
        // by value ascending, so the largest losses come first, and byProduct keeps the top 50.
        // Months are keyed from AnsweredAt formatted as year-month.
        return Results.Ok(new
        {
            from = start, to = end,
            // What disappeared without being sold (inventory shrinkage), and what was recovered
            loss = reports.Where(r => r.Value < 0).Sum(r => r.Value),
            recovered = reports.Where(r => r.Value > 0).Sum(r => r.Value),
            byReason = reports.GroupBy(r => r.Kind).Select(g => new
            {
                reason = g.Key.ToString(),
                count = g.Count(),
                units = g.Sum(r => r.Quantity),
                value = g.Sum(r => r.Value)
            }).OrderBy(x => x.value),
            byProduct = reports.GroupBy(r => new { r.ProductId, r.ProductName }).Select(g => new
            {
                productId = g.Key.ProductId,
                name = g.Key.ProductName,
                count = g.Count(),
                units = g.Sum(r => r.Quantity),
                value = g.Sum(r => r.Value)
            }).OrderBy(x => x.value).Take(50),
            byPerson = reports.GroupBy(r => r.ReportedByUserId).Select(g => new
            {
                name = names.GetValueOrDefault(g.Key, "?"),
                count = g.Count(),
                value = g.Sum(r => r.Value)
            }).OrderBy(x => x.value),
            // Month by month, to see whether the store improves
            byMonth = reports.GroupBy(r => r.AnsweredAt!.Value.ToString("yyyy-MM")).Select(g => new
            {
                month = g.Key,
                loss = g.Where(r => r.Value < 0).Sum(r => r.Value),
                recovered = g.Where(r => r.Value > 0).Sum(r => r.Value)
            }).OrderBy(x => x.month)
        });
    }

    // ---------------- Helpers ----------------

    private static async Task<List<FloorReportResponse>> ToResponseAsync(DaltanoDbContext db, List<FloorReport> reports, CancellationToken ct)
    {
        // The ids of reporters and answerers are gathered so names resolve in one query.
        var userIds = reports.SelectMany(r => new[] { r.ReportedByUserId, r.AnsweredByUserId ?? Guid.Empty }).Distinct().ToList();
        var names = await db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.DisplayName, ct);
        // Shop names are fetched only for reports that have a shop; the rest show no shop name.
        var shopIds = reports.Where(r => r.ShopId is not null).Select(r => r.ShopId!.Value).Distinct().ToList();
        var shops = await db.Shops.AsNoTracking().Where(s => shopIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        // A count of 7 against a system 10 shows a difference of -3. Other kinds show no
        // difference.
        return reports.Select(r =>
        {
            // How much the system said and the person counted: only a count has both, and the difference is what matters
            decimal? difference = r.Kind == FloorReportKind.Count && r.Quantity is { } q && r.SystemQuantity is { } sys ? q - sys : null;
            // Once approved, AppliedQuantity is shown as it stands. Before that (and for rejected
            // reports) the value is estimated with the same signs ApproveAsync uses, so Damaged 2
            // at 2.50 shows -5.00. Tag and shelf reports are worth 0. The value is rounded to two
            // decimals.
            var applied = r.AppliedQuantity ?? r.Kind switch
            {
                FloorReportKind.Count => difference.GetValueOrDefault(),
                FloorReportKind.Found => r.Quantity.GetValueOrDefault(),
                FloorReportKind.MissingTag or FloorReportKind.EmptyShelf => 0m,
                _ => -r.Quantity.GetValueOrDefault()
            };
            return new FloorReportResponse(
                r.Id, r.ProductId, r.ProductName, r.Kind.ToString(), r.Quantity, r.SystemQuantity, difference, r.Note,
                r.Photo is not null, r.Status.ToString(), names.GetValueOrDefault(r.ReportedByUserId, "?"), r.ReportedAt,
                r.AnsweredByUserId is { } a ? names.GetValueOrDefault(a, "?") : null, r.AnsweredAt, r.AnswerNote,
                r.AppliedQuantity,
                Math.Round(applied * r.UnitPrice, 2),
                r.ShopId is { } sid ? shops.GetValueOrDefault(sid) : null);
        }).ToList();
    }

    /// <summary>
    /// Needs more than 4 bytes, then checks the leading signature of the JPEG or PNG format.
    /// </summary>
    private static bool IsJpegOrPng(byte[] b) =>
        b.Length > 4 && ((b[0] == 0xFF && b[1] == 0xD8) || (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47));

    /// <summary>
    /// Trims, turns blank or null into null, and cuts anything longer than max. "  hi  " becomes
    /// "hi".
    /// </summary>
    private static string? Clip(string? value, int max = FloorReport.NoteMaxLength)
    {
        var v = value?.Trim();
        return string.IsNullOrEmpty(v) ? null : (v.Length > max ? v[..max] : v);
    }
}
