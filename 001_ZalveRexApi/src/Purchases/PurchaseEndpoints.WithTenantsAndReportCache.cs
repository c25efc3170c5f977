/*
 * Registers the purchase HTTP routes on a route group: a filtered and paged list, a period
 * summary, a cached daily report, a queued export, the next purchase number, a single purchase,
 * and create, update and delete. Read routes query the context without tracking and work out paid
 * amount, balance and payment status from each purchase's payments. Create and update collect
 * every validation message in one shared dictionary, apply stock evidence or incoming lots, and
 * throw once if any message is present. Both then build their reply through
 * BuildPurchaseResponseAsync, which loads supplier, lines and payments for the tracked purchase.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using ZalveRex.Api.Auth;
using ZalveRex.Api.Data;
using ZalveRex.Api.Reports;
using ZalveRex.Api.Sales;
using ZalveRex.Api.Suppliers;
using SupplierEntity = ZalveRex.Api.Suppliers.Supplier;

namespace ZalveRex.Api.Purchases;

public static partial class PurchaseEndpoints
{
    /// <summary>
    /// Extension method that adds every purchase route to the given group and returns that same
    /// group, so calls can be chained.
    /// </summary>
    public static RouteGroupBuilder MapPurchaseEndpoints(this RouteGroupBuilder group)
    {
        // Paged purchase list. Filters are combined with AND, and each one is applied only when
        // its argument is supplied.
        group.MapGet(
            "/",
            async Task<PageResult<PurchaseResponse>> (
                DateOnly? dateFrom,
                DateOnly? dateTo,
                Guid? supplierId,
                string? paymentStatus,
                int page,
                int pageSize,
                DaltanoDbContext db,
                CancellationToken cancellationToken) =>
            {
                // Out-of-range paging is corrected rather than rejected: page 0 or below becomes
                // 1. A pageSize of 0 becomes 1, and 200 becomes 50.
                var normalizedPage = Math.Max(1, page);
                var normalizedPageSize = Math.Clamp(pageSize, 1, 50);
                var query = db.Purchases.AsNoTracking();

                if (dateFrom.HasValue)
                {
                    // The lower bound is midnight at the start of dateFrom, so purchases on that
                    // day are included.
                    var from = dateFrom.Value.ToDateTime(TimeOnly.MinValue);
                    query = query.Where(p => p.PurchaseDate >= from);
                }

                if (dateTo.HasValue)
                {
                    // The upper bound is exclusive and set to midnight of the following day, so
                    // the whole of dateTo is included. A dateTo of day D gives the condition
                    // PurchaseDate < D+1 00:00.
                    var toExclusive = dateTo.Value.AddDays(1).ToDateTime(TimeOnly.MinValue);
                    query = query.Where(p => p.PurchaseDate < toExclusive);
                }

                if (supplierId.HasValue)
                {
                    query = query.Where(p => p.SupplierId == supplierId.Value);
                }

                // A blank status, or one that does not parse case-insensitively as PaymentStatus,
                // adds no filter. Paid means the payments sum exactly to the total. Partial means
                // some payment is positive and the sum is below the total. Any other parsed value
                // keeps purchases that have no positive payment.
                if (!string.IsNullOrWhiteSpace(paymentStatus) &&
                    Enum.TryParse<PaymentStatus>(paymentStatus, true, out var parsedPaymentStatus))
                {
                    query = parsedPaymentStatus == PaymentStatus.Paid
                        ? query.Where(p => p.Payments.Sum(payment => payment.Amount) == p.Total)
                        : parsedPaymentStatus == PaymentStatus.Partial
                            ? query.Where(p =>
                                p.Payments.Any(payment => payment.Amount > 0) &&
                                p.Payments.Sum(payment => payment.Amount) < p.Total)
                            : query.Where(p => !p.Payments.Any(payment => payment.Amount > 0));
                }

                // The count runs on the filtered query before Skip/Take, so it gives the total
                // across all pages.
                var total = await query.CountAsync(cancellationToken);
                // Rows are ordered newest date first, with Number descending as the tiebreak, so
                // paging stays stable within one day. Page 3 with size 20 skips 40 rows.
                // PaidAmount is summed in the database projection.
                var rows = await query
                    .OrderByDescending(p => p.PurchaseDate)
                    .ThenByDescending(p => p.Number)
                    .Skip((normalizedPage - 1) * normalizedPageSize)
                    .Take(normalizedPageSize)
                    .Select(p => new
                    {
                        p.Id,
                        p.Number,
                        p.SupplierId,
                        SupplierName = p.Supplier.Name,
                        p.PurchaseDate,
                        p.Reference,
                        p.Note,
                        p.Total,
                        PaidAmount = p.Payments.Sum(payment => payment.Amount),
                        p.Version
                    })
                    .ToListAsync(cancellationToken);

                var items = rows
                    .Select(row =>
                    {
                        // The balance is worked out in memory: total 100 with 30 paid gives 70.
                        // Status comes from the same two amounts through
                        // SaleEndpoints.PaymentStatus.
                        var balance = row.Total - row.PaidAmount;
                        // List rows carry a selling total of 0 and an empty line list. Only the
                        // single-purchase route and BuildPurchaseResponseAsync fill these in.
                        return new PurchaseResponse(
                            row.Id,
                            row.Number,
                            row.SupplierId,
                            row.SupplierName,
                            row.PurchaseDate,
                            row.Reference,
                            row.Note,
                            row.Total,
                            0m,
                            row.PaidAmount,
                            balance,
                            SaleEndpoints.PaymentStatus(row.Total, row.PaidAmount),
                            row.Version, []);
                    })
                    .ToList();

                return new PageResult<PurchaseResponse>(items, total, normalizedPage, normalizedPageSize);
            });

        group.MapGet(
            "/summary",
            async Task<PurchaseSummaryResponse> (
                DateOnly? from,
                DateOnly? to,
                Guid? supplierId,
                DaltanoDbContext db,
                CancellationToken cancellationToken) =>
            {
                // Builds the purchase query for the date range and supplier. The shop id is read
                // from the first Shops row, and FirstAsync throws when that table is empty.
                var query = PurchaseQuery(db, from, to, supplierId);
                var shopId = await db.Shops.AsNoTracking().Select(shop => shop.Id).FirstAsync(cancellationToken);
                var purchaseTotals = await query
                    .Select(p => new { p.Total, PaidAmount = p.Payments.Sum(payment => payment.Amount) })
                    .ToListAsync(cancellationToken);
                // Return totals come from SaleEndpoints.SalesReturnsQuery with only the date
                // range. Every other filter is passed as null, so supplierId does not narrow the
                // returns.
                var returns = await SaleEndpoints.SalesReturnsQuery(
                        db, from, to, null, null, null, null, null, null)
                    .Select(r => new { r.Id, r.Total })
                    .ToListAsync(cancellationToken);
                var returnIds = returns.Select(r => r.Id).ToList();
                // The refund query is skipped when there are no returns, which gives 0. Otherwise
                // only refund payments made with the Cash method are summed.
                var cashRefunds = returnIds.Count == 0
                    ? 0m
                    : await db.SalesReturnRefundPayments
                        .AsNoTracking()
                        .Where(payment =>
                            returnIds.Contains(payment.SalesReturnId) &&
                            payment.Method == SalesReturnRefundMethod.Cash)
                        .SumAsync(payment => payment.Amount, cancellationToken);
                // Example: gross 1000, returns 200, paid 700, cash refunds 50. That gives net 800,
                // net paid 650, and an outstanding figure of 150 in the response.
                var grossPurchaseTotal = purchaseTotals.Sum(p => p.Total);
                var supplierReturns = returns.Sum(r => r.Total);
                var cashGrossPaid = purchaseTotals.Sum(p => p.PaidAmount);
                var netPurchaseTotal = grossPurchaseTotal - supplierReturns;
                var netPurchasePaid = cashGrossPaid - cashRefunds;

                // The response always reports a single shop, holding the same figures as the
                // totals and a shop-level balance of 0.
                return new PurchaseSummaryResponse(
                    purchaseTotals.Count, grossPurchaseTotal, supplierReturns,
                    netPurchaseTotal, cashGrossPaid, cashRefunds, netPurchasePaid,
                    netPurchaseTotal - netPurchasePaid, PurchaseTotalShops: 1,
                    Shops: [new PurchaseShopSummary(
                        shopId, grossPurchaseTotal, supplierReturns, netPurchaseTotal,
                        cashGrossPaid, cashRefunds, netPurchasePaid, 0m)]);
            });

        // Daily report served through Endpoint.ReadAsync, keyed by the from/to range. The callback
        // runs to fill value.Value with the rows.
        group.MapGet(
            "/reports/daily",
            (DateOnly from, DateOnly to, DaltanoDbContext db, CancellationToken cancellationToken) =>
                Endpoint.ReadAsync(
                    new ReportCacheKey.DailyPurchases(from, to),
                    db,
                    cancellationToken,
                    async value =>
                    {
                        // Uses the same half-open day range as the list route: from midnight of
                        // `from` up to, but not including, midnight after `to`.
                        var purchaseFrom = from.ToDateTime(TimeOnly.MinValue);
                        var purchaseTo = to.AddDays(1).ToDateTime(TimeOnly.MinValue);
                        // Purchases are grouped by calendar day of PurchaseDate in the database,
                        // then turned into a dictionary keyed by that date. Each entry holds a
                        // count and a total.
                        var purchasesByDate = await db.Purchases.AsNoTracking()
                            .Where(p => p.PurchaseDate >= purchaseFrom && p.PurchaseDate < purchaseTo)
                            .GroupBy(p => DateOnly.FromDateTime(p.PurchaseDate))
                            .Select(g => new { Date = g.Key, Count = g.Count(), Total = g.Sum(p => p.Total) })
                            .ToDictionaryAsync(p => p.Date, cancellationToken);
                        var returnFrom = from.ToDateTime(TimeOnly.MinValue);
                        var returnTo = to.AddDays(1).ToDateTime(TimeOnly.MinValue);
                        // Supplier returns are grouped the same way by ReturnedAt, giving one
                        // count and one total per day.
                        var returnedByDate = await db.SupplierReturns.AsNoTracking()
                            .Where(r => r.ReturnedAt >= returnFrom && r.ReturnedAt < returnTo)
                            .GroupBy(r => DateOnly.FromDateTime(r.ReturnedAt))
                            .Select(g => new
                            {
                                Date = g.Key, Count = g.Count(), Total = g.Sum(r => r.Total)
                            })
                            .ToDictionaryAsync(r => r.Date, cancellationToken);
                        // The report covers only days that have a purchase or a return. Days with
                        // neither produce no row.
                        var dates = purchasesByDate.Keys.Concat(returnedByDate.Keys).ToHashSet();
                        // Rows come out in ascending date order. A side that is missing for a day
                        // counts as zero.
                        value.Value = dates.Order().Select(date =>
                        {
                            var purchase = purchasesByDate.TryGetValue(date, out var row) ? row : null;
                            var returned = returnedByDate.TryGetValue(date, out var ret) ? ret : null;
                            var gross = purchase?.Total ?? 0m;
                            // Net is the day's purchases minus its returns. The last two values
                            // are net divided by 1.17 and net multiplied by 0.17: a net of 117
                            // gives 100 and 19.89.
                            var net = gross - (returned?.Total ?? 0m);
                            return new DailyPurchaseResponse(date, purchase?.Count ?? 0, gross,
                                returned?.Count ?? 0, net, net / 1.17m, net * 0.17m);
                        }).ToList();
                    }));

        group.MapGet(
            "/export",
            async Task<IResult> (
                DateOnly from,
                DateOnly to,
                DaltanoDbContext db,
                IQueueTiendaExportAppService appService,
                HttpContext http,
                CancellationToken cancellationToken) =>
            {
                // When CheckStatus returns anything non-null, the route answers Ok with
                // ExportReadyResponse(false) and queues nothing. This check runs before the dates
                // are checked.
                if (appService.CheckStatus() is not null)
                {
                    return TypedResults.Ok(new ExportReadyResponse(false));
                }

                // A `to` earlier than `from` is rejected with a conflict. Equal dates are allowed
                // and export a single day.
                if (to < from)
                {
                    throw new ConflictException(
                        "invalid_dates",
                        "La fecha hasta no puede ser anterior a la fecha desde.");
                }

                var user = Endpoint.CurrentUser(http, db);

                // Loads every purchase in the range, with lines and their products, ordered by
                // date then number. That order is the order of the rows handed to the export.
                var purchases = await db.Purchases.AsNoTracking()
                    .Where(p => p.PurchaseDate >= from.ToDateTime(TimeOnly.MinValue) &&
                                p.PurchaseDate < to.AddDays(1).ToDateTime(TimeOnly.MinValue))
                    .Include(p => p.Lines)
                    .ThenInclude(l => l.Product)
                    .OrderBy(p => p.PurchaseDate)
                    .ThenBy(p => p.Number)
                    .ToListAsync(cancellationToken);

                // Queues a Compra batch stamped with the `to` date. It passes a request time
                // derived from the range and the current local time, the rows built from the
                // purchases, and the caller's id and summary for the tenant.
                return TypedResults.Ok(
                    await appService.QueueExportAsync(
                        QueueTiendaBatchKind.Compra,
                        to,
                        ExportRequestTime(from, to, DateTimeOffset.Now),
                        QueueTiendaRowsFor(purchases),
                        user.Id,
                        await ExportUserSummaryAsync(db, user, Endpoint.TenantId(http), cancellationToken),
                        cancellationToken));
            });

        // The next number is the current maximum plus one. The cast to long? makes MaxAsync return
        // null on an empty table instead of throwing, so the first purchase is number 1.
        group.MapGet("/next-number", async Task<NextNumberResponse> (DaltanoDbContext db, CancellationToken ct) =>
        {
            var series = await SaleEndpoints.GetSeriesAsync(db);
            return new NextNumberResponse(((await db.Purchases.AsNoTracking().Select(p => (long?)p.Number).MaxAsync(ct)) ?? 0) + 1, series.PurchasePrefix);
        });

        group.MapGet(
            "/{id:guid}",
            async Task<PurchaseResponse> (Guid id, DaltanoDbContext db, CancellationToken cancellationToken) =>
            {
                // Missing purchases raise NotFoundException rather than returning null.
                var purchase = await db.Purchases.AsNoTracking()
                    .Include(p => p.Supplier)
                    .Include(p => p.Lines)
                    .Include(p => p.Payments)
                    .FirstOrDefaultAsync(p => p.Id == id, cancellationToken)
                    ?? throw new NotFoundException("purchase_not_found", "Compra no encontrada.");

                // One query fetches the number and unit price of every distinct product on the
                // purchase. This avoids a lookup per line.
                var productIds = purchase.Lines.Select(l => l.ProductId).Distinct().ToList();
                var products = await db.Products.AsNoTracking()
                    .Where(p => productIds.Contains(p.Id))
                    .Select(p => new { p.Id, p.ProductNumber, p.UnitPrice })
                    .ToDictionaryAsync(p => p.Id, cancellationToken);

                // Lines are returned in LineNumber order. A product that is no longer found gives
                // number 0 and selling total 0. Otherwise the selling total is UnitPrice ×
                // Quantity, so 4 units at 2.50 gives 10.
                var lines = purchase.Lines.OrderBy(l => l.LineNumber).Select(l => new PurchaseLineResponse(
                    l.ProductId,
                    products.TryGetValue(l.ProductId, out var p) ? p.ProductNumber : 0,
                    l.ProductName,
                    l.Quantity,
                    l.Cost,
                    l.Discount,
                    l.Total,
                    products.TryGetValue(l.ProductId, out var sp) ? sp.UnitPrice * l.Quantity : 0m)).ToList();
                var paidAmount = purchase.Payments.Sum(p => p.Amount);

                // The purchase's selling total is the sum of its line selling totals. Payments are
                // listed by PaidAt.
                return new PurchaseResponse(
                    purchase.Id,
                    purchase.Number,
                    purchase.SupplierId,
                    purchase.Supplier.Name,
                    purchase.PurchaseDate,
                    purchase.Reference,
                    purchase.Note,
                    purchase.Total,
                    lines.Sum(l => l.SellingTotal),
                    paidAmount,
                    purchase.Total - paidAmount,
                    SaleEndpoints.PaymentStatus(purchase.Total, paidAmount),
                    purchase.Version,
                    lines,
                    purchase.Payments.OrderBy(p => p.PaidAt)
                        .Select(p => new SupplierPaymentLineResponse(p.Method.ToString(), p.Amount, p.Reference, p.PaidAt))
                        .ToList());
            });

        group.MapPost(
            "/",
            async Task<Results<Ok<PurchaseResponse>, ValidationProblem>> (
                SavePurchaseRequest request,
                DaltanoDbContext db,
                Infrastructure.TenantAccessGuard guard,
                HttpContext http,
                CancellationToken cancellationToken) =>
            {
                // One dictionary gathers messages from request validation, the supplier check, the
                // stock checks and the payment checks. Errors can therefore be reported together.
                var errors = new ConcurrentDictionary<string, string[]>();
                // Tenant write access is checked before validation, and operational access once
                // the user is known. The full-editor check happens later, and only on the path
                // without stock evidence.
                guard.EnsureTenantWriteAccess();
                Validate(request, errors);
                var user = Endpoint.CurrentUser(http, db);
                guard.EnsureOperationalAccess(user);
                // The new number is the highest existing number plus one, or 1 when there are no
                // purchases.
                var nextNumber = await db.Purchases.AsNoTracking()
                    .Select(p => (long?)p.Number)
                    .MaxAsync(cancellationToken) is { } latestNumber ? latestNumber + 1 : 1L;
                SupplierEntity? supplier = null;
                // A Guid.Empty supplier skips the lookup. A non-empty id that matches no supplier
                // adds a supplierId error.
                if (request.SupplierId != Guid.Empty)
                {
                    supplier = await db.Suppliers.AsNoTracking()
                        .FirstOrDefaultAsync(s => s.Id == request.SupplierId, cancellationToken);
                    if (supplier is null) errors["supplierId"] = ["Proveedor invalido."];
                }
                // Lines are numbered from 1 in request order. Product names are trimmed and a
                // missing discount becomes 0. Line totals are taken as sent.
                var purchase = new Purchase
                {
                    Number = nextNumber,
                    SupplierId = request.SupplierId,
                    PurchaseDate = NormalizeUtc(request.PurchaseDate),
                    Reference = Clean(request.Reference),
                    Note = Clean(request.Note),
                    Lines = request.Lines.Select((line, index) => new PurchaseLine
                    {
                        LineNumber = index + 1,
                        ProductId = line.ProductId,
                        ProductName = line.ProductName.Trim(),
                        Quantity = line.Quantity,
                        Cost = line.Cost,
                        Discount = line.Discount ?? 0m,
                        Total = line.Total
                    }).ToList()
                };
                // The purchase total is taken from the request and is not recomputed from the
                // lines.
                purchase.Total = request.Total;
                purchase.RecipientShopId = user.Id;
                // The purchase is added to the context before the stock and payment steps, because
                // those steps refer to purchase.Id.
                await db.Purchases.AddAsync(purchase, cancellationToken);
                // With stock evidence, the movement is validated and any error (including earlier
                // ones) throws StockServiceConflictException. Otherwise the movement is linked to
                // this purchase and stored as an AccountedEntry.
                if (request.StockMovementEvidence is StockMovement movement)
                {
                    var stockErrors = await StockMovementEndpoints.ValidateForCommit(
                        db, movement, user.Id, cancellationToken);
                    foreach (var error in stockErrors)
                    {
                        errors[error.Key] = error.Value;
                    }

                    if (!errors.IsEmpty)
                    {
                        throw new StockServiceConflictException(errors);
                    }
                    movement.PurchaseId = purchase.Id;
                    movement.MovementType = StockMovementType.AccountedEntry;
                    await db.StockMovements.AddAsync(movement, cancellationToken);
                }
                else
                {
                    // Without stock evidence the user must be a full editor, and the optional
                    // incoming lots for the line products are checked. Null is passed because
                    // there is no existing purchase to exclude.
                    guard.EnsureFullEditor(user);
                    await LofAvailabilityPolicy.ValidateOptionalIncomingLotsAsync(
                        db, [.. request.Lines.Select(l => l.ProductId)], null, cancellationToken);
                }
                // An inline payment always covers request.Total, with 0 treated as already paid.
                // It is attached only when no error has been collected up to this point.
                if (request.Payment is { } payment)
                {
                    var payRequest = new CreateSupplierPaymentRequest(payment.Method, request.Total, null, payment.Children);
                    SupplierPayments.ValidatePayment(payRequest, request.Total, 0m, payment.PaidAt, errors);
                    foreach (var error in (await SupplierPayments.ValidateChildrenAsync([.. payment.Children], db)).Errors)
                    {
                        errors[error.Key] = error.Value;
                    }

                    if (errors.IsEmpty)
                    {
                        purchase.Payments.Add(SupplierPayments.CreatePayment(payRequest, request.Total, supplier!, user, payment.PaidAt, purchase.PurchaseDate));
                    }
                }
                // Any message still collected, from any step, aborts the create by throwing
                // DuplicatePurchaseProductException with the whole dictionary.
                if (!errors.IsEmpty) throw new DuplicatePurchaseProductException(errors);
                // Incoming lots are applied for each request line, carrying its availability date,
                // availability and lot note, linked to the new purchase.
                await LofAvailabilityPolicy.ApplyIncomingLotsAsync(
                    db,
                    purchase.PurchaseDate,
                    user,
                    request.Lines.Select(l => new IncomingLotLine(
                        l.ProductId,
                        purchase.Id,
                        purchase.PurchaseDate,
                        l.Quantity,
                        l.AvailabilityDate,
                        l.Availability,
                        l.LotNote)),
                    cancellationToken);
                // The reply is built from the tracked purchase, so it reflects the lines and
                // payments just attached.
                return TypedResults.Ok(await BuildPurchaseResponseAsync(purchase, db, cancellationToken));
            });

        group.MapPut(
            "/{id:guid}",
            async Task<IResult> (
                Guid id,
                SavePurchaseRequest request,
                DaltanoDbContext db,
                Infrastructure.TenantAccessGuard guard,
                HttpContext http,
                CancellationToken cancellationToken) =>
            {
                // The update needs tenant write access and a full editor before anything is read
                // or validated.
                guard.EnsureTenantWriteAccess();
                var user = Endpoint.CurrentUser(http, db);
                guard.EnsureFullEditor(user);
                var errors = new ConcurrentDictionary<string, string[]>();
                Validate(request, errors);
                // The purchase is loaded tracked, with lines, lot movements, availability
                // movements and payments, so that edits and removals below are detected by the
                // context.
                var purchase = await db.Purchases.Include(p => p.Lines).Include(p => p.LofMovements)
                    .Include(p => p.LotAvailabilityMovements).Include(p => p.Payments)
                    .FirstOrDefaultAsync(p => p.Id == id, cancellationToken)
                    ?? throw new NotFoundException("purchase_not_found", "Compra no encontrada.");
                // The optimistic version check runs before any field is changed, so a stale
                // request modifies nothing.
                Infrastructure.ConcurrencyVersion.Validate(request.Version, purchase.Version);
                SupplierEntity? supplier = null;
                if (request.SupplierId != Guid.Empty)
                {
                    supplier = await db.Suppliers.AsNoTracking()
                        .FirstOrDefaultAsync(s => s.Id == request.SupplierId, cancellationToken);
                    if (supplier is null) errors["supplierId"] = ["Proveedor invalido."];
                }
                purchase.SupplierId = request.SupplierId;
                purchase.PurchaseDate = NormalizeUtc(request.PurchaseDate);
                purchase.Reference = Clean(request.Reference);
                purchase.Note = Clean(request.Note);
                purchase.Total = request.Total;
                // The recipient is set only when it has never been assigned. An existing value
                // survives edits by other users.
                if (purchase.RecipientShopId == Guid.Empty)
                {
                    purchase.RecipientShopId = user.Id;
                }
                // Lines are merged by Id. A line whose Id exists is edited in place, and a line
                // sent without an Id is created and added to the context. Every line is renumbered
                // from 1 in request order.
                var existing = purchase.Lines.ToDictionary(l => l.Id);
                var submittedIds = new HashSet<Guid>();
                for (var index = 0; index < request.Lines.Count; index++)
                {
                    var input = request.Lines[index];
                    var line = input.Id is Guid lineId && existing.TryGetValue(lineId, out var edited) ? edited : new PurchaseLine();
                    if (input.Id is Guid id2) submittedIds.Add(id2); else db.PurchaseLines.Add(line);
                    line.PurchaseId = purchase.Id;
                    line.LineNumber = index + 1;
                    line.ProductId = input.ProductId;
                    line.ProductName = input.ProductName.Trim();
                    line.Quantity = input.Quantity;
                    line.Cost = input.Cost;
                    line.Discount = input.Discount ?? 0m;
                    line.Total = input.Total;
                }
                // Stored lines whose Id was not sent are deleted.
                db.PurchaseLines.RemoveRange(purchase.Lines.Where(l => !submittedIds.Contains(l.Id)));

                // Payments are merged by Id. An Id that is not on this purchase throws
                // NotFoundException, and a payment without an Id is created.
                var payments = purchase.Payments.ToDictionary(p => p.Id);
                var submittedPaymentIds = new HashSet<Guid>();
                foreach (var input in request.Payments)
                {
                    var payment = input.Id is Guid paymentId
                        ? payments.GetValueOrDefault(paymentId) ?? throw new NotFoundException("supplier_payment_not_found", "Pago no encontrado.")
                        : new SupplierPayment();
                    if (input.Id is Guid editedId)
                    {
                        submittedPaymentIds.Add(editedId);
                    }
                    var payRequest = new CreateSupplierPaymentRequest(input.Method, input.Amount, input.Reference, input.Children);
                    // Validation receives the payment's current amount when it exists, or 0 when
                    // it is new. A payment already holding 40 is therefore validated with that 40
                    // taken into account.
                    SupplierPayments.ValidatePayment(payRequest, request.Total, payment.Id == Guid.Empty ? 0m : payment.Amount, input.PaidAt, errors);
                    foreach (var child in (await SupplierPayments.ValidateChildrenAsync([.. input.Children], db)).Errors)
                    {
                        errors[child.Key] = child.Value;
                    }

                    // Once any error exists, the remaining payments are still validated to collect
                    // their messages, but none of them is applied.
                    if (!errors.IsEmpty)
                    {
                        continue;
                    }

                    var eff = SupplierPayments.EffectiveSource(request.SupplierId, supplier!.CashGroupSupplierId, supplier.Id);
                    if (payment.Id == Guid.Empty)
                    {
                        payment = SupplierPayments.CreatePayment(payRequest, request.Total, supplier, user, input.PaidAt, purchase.PurchaseDate);
                        purchase.Payments.Add(payment);
                    }
                    else
                    {
                        payment.Method = input.Method;
                        payment.Amount = input.Amount;
                        // Cash payments store no reference. Other methods keep the cleaned
                        // reference.
                        payment.Reference = input.Method == PaymentMethod.Cash ? null : Clean(input.Reference);
                        payment.PaidAt = NormalizeUtc(input.PaidAt);
                        payment.CashGroupSupplierId = eff;
                        payment.DebtOwnerSupplierId = supplier.Id;
                        payment.PurchaseDate = purchase.PurchaseDate;
                        payment.RecipientStoreId = user.Id;
                    }
                    // Child entries are synced for both new and edited payments, using the same
                    // effective source.
                    SupplierPayments.SyncChildren(db, payment, [.. input.Children], purchase.PurchaseDate, user, eff);
                }
                // Stored payments that were not resent are deleted, except those linked to a
                // cash-box transfer. Those always remain.
                db.SupplierPayments.RemoveRange(purchase.Payments.Where(p => !submittedPaymentIds.Contains(p.Id) && p.TransferToCashBoxId == null));
                // With stock evidence, the movement takes the purchase's Id as its own. Stock is
                // adjusted before the movement is stored.
                if (request.StockMovementEvidence is StockMovement movement)
                {
                    var stockErrors = await StockMovementEndpoints.ValidateForCommit(
                        db, movement, user.Id, cancellationToken, purchase);
                    foreach (var error in stockErrors)
                    {
                        errors[error.Key] = error.Value;
                    }

                    if (!errors.IsEmpty)
                    {
                        throw new StockServiceConflictException(errors);
                    }
                    movement.Id = purchase.Id;
                    movement.PurchaseId = purchase.Id;
                    var now = DateTime.UtcNow;
                    // The quantities being replaced come from the purchase's lines plus the
                    // locally tracked lines for this purchase.
                    var previous = purchase.Lines.Select(l => (l.ProductId, l.Quantity))
                        .Concat(db.PurchaseLines.Local
                            .Where(l => l.PurchaseId == purchase.Id && l.ProductId != Guid.Empty)
                            .Select(l => (l.ProductId, l.Quantity))).ToList();
                    // Only products already tracked by the context and named on the movement are
                    // adjusted. Untracked products are not loaded here.
                    var products = db.Products.Local
                        .Where(p => movement.Lines.Any(l => l.ProductId == p.Id))
                        .ToDictionary(p => p.Id);
                    // The replaced quantities are subtracted first. If the movement is Committed,
                    // its quantities are then added: a line going from 5 to 8 gives +3.
                    foreach (var (productId, quantity) in previous)
                    {
                        if (products.TryGetValue(productId, out var product))
                        {
                            product.Stock -= quantity;
                            product.StockUpdatedAt = now;
                        }
                    }
                    if (movement.Status == StockMovementStatus.Committed)
                    {
                        foreach (var line in movement.Lines)
                        {
                            if (products.TryGetValue(line.ProductId, out var product))
                            {
                                product.Stock += line.Quantity;
                                product.StockUpdatedAt = now;
                            }
                        }
                    }
                    // Any earlier movement for this purchase is deleted and saved first, and the
                    // tracker is cleared. The new movement uses the same Id, and the context
                    // cannot track two entities with one key.
                    var old = await db.StockMovements.Include(m => m.Lines)
                        .FirstOrDefaultAsync(m => m.PurchaseId == purchase.Id, cancellationToken);
                    if (old is not null)
                    {
                        db.StockMovements.Remove(old); await db.SaveChangesAsync(cancellationToken);
                        db.ChangeTracker.Clear(); movement.Id = purchase.Id;
                    }
                    await db.StockMovements.AddAsync(movement, cancellationToken);
                }
                else
                {
                    // Without stock evidence, the incoming lots are checked with this purchase's
                    // Id, so its own lots are excluded from the check.
                    await LofAvailabilityPolicy.ValidateOptionalIncomingLotsAsync(
                        db, [.. request.Lines.Select(line => line.ProductId)], purchase.Id, cancellationToken);
                }
                // As on create, all collected messages abort the update in a single throw.
                if (!errors.IsEmpty) throw new DuplicatePurchaseProductException(errors);
                // Lots are reapplied per request line, here carrying the line's Id as well as the
                // purchase Id.
                await LofAvailabilityPolicy.ApplyIncomingLotsAsync(
                    db,
                    purchase.PurchaseDate,
                    user,
                    request.Lines.Select(l => new IncomingLotLine(
                        l.ProductId,
                        l.Id,
                        purchase.Id,
                        purchase.PurchaseDate,
                        l.Quantity,
                        l.AvailabilityDate,
                        l.Availability,
                        l.LotNote)),
                    cancellationToken);
                return TypedResults.Ok(await BuildPurchaseResponseAsync(purchase, db, cancellationToken));
            });

        group.MapDelete("/{id:guid}", async Task<Results<NoContent, NotFound>> (
            Guid id,
            long? version,
            DaltanoDbContext db,
            Infrastructure.TenantAccessGuard guard,
            HttpContext http,
            CancellationToken cancellationToken) =>
        {
            guard.EnsureTenantWriteAccess();
            var user = Endpoint.CurrentUser(http, db);
            guard.EnsureFullEditor(user);
            // Payments are loaded with the purchase because the transfer check below inspects
            // them.
            var purchase = await db.Purchases.Include(p => p.Payments)
                .FirstOrDefaultAsync(p => p.Id == id, cancellationToken);
            if (purchase is null) return TypedResults.NotFound();
            // A missing version is compared as 0.
            Infrastructure.ConcurrencyVersion.Validate(version ?? 0, purchase.Version);
            // A purchase with any payment tied to a cash-box transfer cannot be deleted here. The
            // transfer has to be removed from the cash history first.
            if (purchase.Payments.Any(p => p.TransferToCashBoxId is not null))
                throw new ConflictException("supplier_payment_transfer_protected", "El pago no se puede borrar porque tiene un traslado asociado. Elimina el traslado desde el historial de caja.");
            // Further delete rules are checked in VentaPaymentIntegrityGuard before anything is
            // removed. The purchase is removed and saved only if every check passes.
            await VentaPaymentIntegrityGuard.EnsurePurchaseCanBeDeletedAsync(db, id, cancellationToken);
            db.Purchases.Remove(purchase);
            await db.SaveChangesAsync(cancellationToken);
            return TypedResults.NoContent();
        });

        return group;
    }

    /// <summary>
    /// Builds the full purchase response for the create and update routes. It loads supplier, lines
    /// and payments through the context's entry for this purchase. Products are fetched once for
    /// their numbers and unit prices, and a missing product counts as number 0 and selling total 0.
    /// Paid amount, balance, status and payment order follow the single-purchase route.
    /// </summary>
    private static async Task<PurchaseResponse> BuildPurchaseResponseAsync(
        Purchase purchase,
        DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        // Explicit loads fill the navigations of the tracked purchase from the database, merged
        // with entities the context already holds.
        await db.Entry(purchase).Reference(p => p.Supplier).LoadAsync(cancellationToken);
        await db.Entry(purchase).Collection(p => p.Lines).LoadAsync(cancellationToken);
        await db.Entry(purchase).Collection(p => p.Payments).LoadAsync(cancellationToken);

        var productIds = purchase.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.ProductNumber, p.UnitPrice })
            .ToDictionaryAsync(p => p.Id, cancellationToken);

        // Line selling total is UnitPrice × Quantity: 3 units at 12 give 36. Lines are returned in
        // LineNumber order.
        var lines = purchase.Lines
            .OrderBy(l => l.LineNumber)
            .Select(l => new PurchaseLineResponse(
                l.ProductId,
                products.TryGetValue(l.ProductId, out var p) ? p.ProductNumber : 0,
                l.ProductName,
                l.Quantity,
                l.Cost,
                l.Discount,
                l.Total,
                products.TryGetValue(l.ProductId, out var spp) ? spp.UnitPrice * l.Quantity : 0m))
            .ToList();
        // The balance is Total minus the sum of all payments. A purchase of 100 with payments of
        // 60 and 40 has a balance of 0.
        var paidAmount = purchase.Payments.Sum(p => p.Amount);

        return new PurchaseResponse(
            purchase.Id,
            purchase.Number,
            purchase.SupplierId,
            purchase.Supplier.Name,
            purchase.PurchaseDate,
            purchase.Reference,
            purchase.Note,
            purchase.Total,
            lines.Sum(l => l.SellingTotal),
            paidAmount,
            purchase.Total - paidAmount,
            SaleEndpoints.PaymentStatus(purchase.Total, paidAmount),
            purchase.Version,
            lines,
            purchase.Payments.OrderBy(p => p.PaidAt)
                .Select(p => new SupplierPaymentLineResponse(p.Method.ToString(), p.Amount, p.Reference, p.PaidAt))
                .ToList());
    }
}
