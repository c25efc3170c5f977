using System.Security.Claims;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using ZalveRex.Api.Bar;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Customers;
using ZalveRex.Api.Data;
using ZalveRex.Api.Fiscal;
using ZalveRex.Api.Inventory;
using ZalveRex.Api.JobCards;
using ZalveRex.Api.Payments;
using ZalveRex.Api.Pharmacy;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Taxes;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Sales;

/// <summary>
/// Selling and the sales history.
///
/// A sale prices every line on the server and checks the stock it would take before it takes any.
/// </summary>
public static class SaleEndpoints
{
    // A sale has a handful of switches (a job card, a deposit, a tab, a phone sale, stock,
    // a happy hour, a customer's credit), and each one is a line of a single save — so the logic is
    // one handler, in one order. Splitting it behind an interface would hide the order.
#pragma warning disable CA1506

    public static IEndpointRouteBuilder MapSaleEndpoints(this IEndpointRouteBuilder app)
    {
        RouteGroupBuilder group = app.MapGroup("/sales");

        group.MapGet("/", GetSalesAsync);
        group.MapGet("/{id:guid}", GetSaleAsync);
        // From the receipt: one number, on the receipt, is how a till, a waiter and the office talk
        // about a sale.
        group.MapGet("/by-number/{number:long}", GetSaleByNumberAsync);
        group.MapPost("/", CreateSaleAsync);
        group.MapPost("/{id:guid}/payments", AddPaymentAsync);

        return app;
    }

    /// <summary>The most sales a query returns. The history is a lookup tool, not an archive export.</summary>
    private const int MaxLines = 200;

    /// <summary>
    /// How far back a sale may be backdated. A till that believes it's 2016 files the sale against the
    /// wrong month's stock count, the wrong payment totals, and a receipt no one can be shown.
    /// </summary>
    public const int MaxBackdateDays = 366;

    private static async Task<IResult> GetSalesAsync(
        Guid? customerId,
        bool? unpaidOnly,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        IQueryable<Sale> query = db.Sales.AsNoTracking();

        if (customerId.HasValue)
        {
            // A customer's history spans every shop; the shop filter applies only without a
            // customer.
            query = query.Where(s => s.CustomerId == customerId);
        }
        else
        {
            // Without a customer, the history is the active shop's.
            Guid? shopId = Shops.ShopContext.From(http);
            query = query.Where(s => s.ShopId == shopId);
        }

        // The (decimal?) cast lets the SQL sum of no payments come back as null, which ?? 0 turns
        // into zero paid. Example: a total of 120, 20 returned and 100 paid is not unpaid.
        if (unpaidOnly == true)
        {
            // A sale is paid once its payments cover its net total (lines less returns).
            query = query.Where(s => s.Total - s.ReturnedTotal > (s.Payments.Sum(p => (decimal?)p.Amount) ?? 0));
        }

        // Newest receipt first, at most MaxLines sales. Paid uses the same null-safe sum as the
        // filter.
        var sales = await query
            .OrderByDescending(s => s.Number)
            .Take(MaxLines)
            .Select(s => new
            {
                s.Id,
                s.Number,
                s.CreatedAt,
                CustomerName = s.Customer == null ? null : s.Customer.Name,
                Total = s.Total - s.ReturnedTotal,
                Paid = s.Payments.Sum(p => (decimal?)p.Amount) ?? 0
            })
            .ToListAsync(cancellationToken);

        // Example: a net total of 80 with 50 paid gives a balance of 30 and the status PartlyPaid.
        return Results.Ok(sales.Select(r => new SaleSummaryResponse(
            r.Id,
            r.Number,
            r.CreatedAt,
            r.CustomerName,
            r.Total,
            r.Paid,
            r.Total - r.Paid,
            PaymentStatus(r.Total, r.Paid))).ToList());
    }

    private static async Task<IResult> GetSaleByNumberAsync(
        long number,
        DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        Guid? id = await db.Sales
            .AsNoTracking()
            .Where(s => s.Number == number)
            .Select(s => (Guid?)s.Id)
            .FirstOrDefaultAsync(cancellationToken);

        // The id lookup comes first so the sale loads with the same includes as a lookup by id.
        Sale? sale = id is null ? null : await LoadSaleAsync(db, id.Value, cancellationToken);

        if (sale is null)
        {
            return Results.NotFound(new ApiErrorDto($"There is no sale with receipt number {number}."));
        }

        string? servedBy = await ServedByAsync(db, sale, cancellationToken);
        SaleFiscalResponse? fiscal = await FiscalEndpoints.ForSaleAsync(db, sale.Id, cancellationToken);

        return Results.Ok(ToResponse(sale, servedBy, fiscal));
    }

    private static async Task<IResult> GetSaleAsync(
        Guid id,
        DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        Sale? sale = await LoadSaleAsync(db, id, cancellationToken);

        if (sale is null)
        {
            return Results.NotFound(new ApiErrorDto("Sale not found."));
        }

        string? servedBy = await ServedByAsync(db, sale, cancellationToken);
        SaleFiscalResponse? fiscal = await FiscalEndpoints.ForSaleAsync(db, sale.Id, cancellationToken);

        return Results.Ok(ToResponse(sale, servedBy, fiscal));
    }

    private static async Task<IResult> CreateSaleAsync(
        CreateSaleRequest request,
        HttpContext http,
        DaltanoDbContext db,
        Bar.BarPricing pricing,
        CancellationToken cancellationToken)
    {
        (Guid? shopId, IResult? shopError) = await ShopContext.ForWriteAsync(http, db, cancellationToken);

        if (shopError is not null)
        {
            return shopError;
        }

        // The phone sale this device is on, if any.
        SalesPhone? loan = await PhoneSales.CurrentAsync(http, db, cancellationToken);

        // Notes on a phone sale, kept with the sale.
        var flags = new List<string>();

        // An offline sale is saved under its own id: the same sale can be sent twice, and the second
        // send gets the first sale back instead of recording it again.
        if (request.ClientSaleId is { } clientSaleId)
        {
            // The replay check runs before the permission and validation checks. A resend gets the
            // stored sale back with 200, not 201, even if the same request would now be refused.
            Guid? replay = await db.Sales
                .AsNoTracking()
                .Where(s => s.ClientSaleId == clientSaleId)
                .Select(s => (Guid?)s.Id)
                .FirstOrDefaultAsync(cancellationToken);

            if (replay is { } replayedId)
            {
                // The id comes from a row just read, and the sale is taken to still be there.
                Sale s = (await LoadSaleAsync(db, replayedId, cancellationToken))!;

                return Results.Ok(ToResponse(s,
                    await ServedByAsync(db, s, cancellationToken),
                    await FiscalEndpoints.ForSaleAsync(db, s.Id, cancellationToken)));
            }
        }

        // Discounts need the Discount permission.
        if ((request.Lines ?? []).Any(l => l.Discount is > 0) && !CurrentUser.Has(http, "Discount"))
        {
            // Only positive discounts need the permission; negative ones are rejected by
            // validation below.
            return Results.Json(
                new ApiErrorDto("Your position doesn't allow discounts. Ask the manager."),
                statusCode: StatusCodes.Status403Forbidden);
        }

        // A waiter only takes payment, if allowed to at all, for items on his own tabs.
        if (CurrentUser.IsWaiter(http))
        {
            if (!CurrentUser.MayCollectPayments(http))
            {
                return Results.Json(
                    new ApiErrorDto("You don't take payments. Send the customer to the bar to pay."),
                    statusCode: StatusCodes.Status403Forbidden);
            }

            // Every line must pay a tab item, so a waiter cannot add fresh items to the payment.
            if (request.TabId is null || (request.Lines ?? []).Any(l => l.TabLineId is null))
            {
                return Results.Json(
                    new ApiErrorDto("Waiters can only take payment for items on their own tabs."),
                    statusCode: StatusCodes.Status403Forbidden);
            }

            Guid? me = CurrentUser.Id(http);

            bool isMyTab = await db.BarTabs.AnyAsync(
                t => t.Id == request.TabId && t.OpenedByUserId == me, cancellationToken);

            if (!isMyTab)
            {
                return Results.Json(
                    new ApiErrorDto("Waiters can only take payment for their own tabs."),
                    statusCode: StatusCodes.Status403Forbidden);
            }
        }

        var errors = new Dictionary<string, string[]>();

        IReadOnlyList<SaleLineRequest> lines = request.Lines ?? [];
        IReadOnlyList<PaymentRequest> paymentRequests = request.Payments ?? [];
        string? saleNote = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim();

        if (lines.Count == 0)
        {
            errors["lines"] = ["Add at least one item to the sale."];
        }
        else if (lines.Count > MaxLines)
        {
            errors["lines"] = [$"A sale can have at most {MaxLines} lines."];
        }

        // WHEN the sale happened: now, for a sale rung up now, and a little in the past for one
        // typed in later.
        DateTimeOffset recordedAt = DateTimeOffset.UtcNow;
        DateTimeOffset saleAt = request.SaleDate?.ToUniversalTime() ?? recordedAt;

        // A phone whose clock runs ahead gets the server's time instead of a refusal, and the
        // sale is flagged.
        if (loan is not null && saleAt > recordedAt.AddMinutes(5))
        {
            // The clamp runs before the future-date check, so a phone sale never gets the
            // future-date error.
            flags.Add("the phone's clock was ahead");
            saleAt = recordedAt;
        }

        // Five minutes of slack absorbs till clocks that run slightly fast. Example: with the
        // server at 12:00, a till sale dated 12:04 is accepted, and one dated 12:06 is refused.
        if (saleAt > recordedAt.AddMinutes(5))
        {
            errors["saleDate"] = ["The sale date cannot be in the future."];
        }
        else if (saleAt < recordedAt.AddDays(-MaxBackdateDays))
        {
            // 366 days covers a full year even across a leap day.
            errors["saleDate"] = [$"The sale date cannot be more than {MaxBackdateDays} days ago."];
        }

        // All line errors are collected, each keyed by its line index, so the client can mark
        // every bad field at once.
        for (var i = 0; i < lines.Count; i++)
        {
            SaleLineRequest line = lines[i];

            if (line.ProductId is null)
            {
                errors[$"lines[{i}].productId"] = ["Product is required."];
            }

            if (line.Quantity is null or <= 0)
            {
                errors[$"lines[{i}].quantity"] = ["Quantity must be more than zero."];
            }
            else if (!Money.HasAtMostThreeDecimals(line.Quantity.Value))
            {
                errors[$"lines[{i}].quantity"] = ["Quantity can have at most 3 decimal places."];
            }

            if (line.Discount is < 0)
            {
                errors[$"lines[{i}].discount"] = ["Discount cannot be negative."];
            }
            else if (line.Discount is { } discount && !Money.HasAtMostTwoDecimals(discount))
            {
                errors[$"lines[{i}].discount"] = ["Discount can have at most 2 decimal places."];
            }
        }

        // A takeaway: the name is what the kitchen calls out, the phone is there when there is one
        // to call.
        string? callerName = Clean(request.Takeaway?.Name);
        string? callerPhone = Clean(request.Takeaway?.Phone);

        if (request.Takeaway is not null)
        {
            if (callerName is null)
            {
                errors["takeaway.name"] = ["Type the customer's name for the takeaway."];
            }
            else if (callerName.Length > 80)
            {
                errors["takeaway.name"] = ["The name can have at most 80 characters."];
            }

            // Kept tolerant of how the number is typed: 9 to 15 digits.
            if (callerPhone is not null
                && (callerPhone.Length > 32 || callerPhone.Count(char.IsDigit) is < 9 or > 15))
            {
                errors["takeaway.phone"] = ["Type a phone number such as 0977 123 456, or leave it empty."];
            }

            if (request.TabId is not null)
            {
                errors["takeaway"] = ["A takeaway is paid on its own, not from a tab."];
            }
        }

        // Line notes are at most MaxLines characters.
        for (var i = 0; i < lines.Count; i++)
        {
            string? note = Clean(lines[i].Note);

            if (note is not null && note.Length > MaxLines)
            {
                errors[$"lines[{i}].note"] = [$"Note must be at most {MaxLines} characters."];
            }
        }

        // Invalid payments are left out of the list, and their errors are added.
        List<SalePayment> payments = ValidatePayments(paymentRequests, errors);

        if (saleNote is not null && saleNote.Length > 500)
        {
            errors["note"] = ["Note must be at most 500 characters."];
        }

        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // Every return from here on happens inside the try. A refused sale disposes the
        // transaction uncommitted, which drops its row locks and anything written so far.
        IDbContextTransaction transaction =
            await db.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            // ProductId cannot be null here, because validation returned for any line without one.
            var productIds = lines.Select(l => l.ProductId!.Value).Distinct().ToList();

            // Lines that pay for items on a bar tab.
            IEnumerable<SaleLineRequest> tabLines = lines.Where(l => l.TabLineId is not null);

            var tabLineIds = tabLines.Select(l => l.TabLineId!.Value).ToList();

            // The tab this sale pays from, locked so two sales cannot settle the same items.
            BarTab? tab = null;

            if (request.TabId is { } requestedTabId)
            {
                // The tab is locked before it is loaded, so the lines read are the ones no other
                // sale can change until this transaction ends.
                await BarEndpoints.LockTabAsync(db, requestedTabId, cancellationToken);

                tab = await db.BarTabs
                    .Include(t => t.Lines)
                    .FirstOrDefaultAsync(t => t.Id == requestedTabId, cancellationToken);

                if (tab is null)
                {
                    errors["tabId"] = ["Tab not found."];
                }
                else if (tab.Status != TabStatus.Open)
                {
                    errors["tabId"] = ["This tab is already closed."];
                }
            }
            else if (tabLineIds.Count > 0)
            {
                errors["tabId"] = ["Choose the tab these items belong to."];
            }

            // A tab item listed twice would be settled twice in one sale.
            if (tabLineIds.Count != tabLineIds.Distinct().Count())
            {
                errors["lines"] = ["The same tab item is in the sale twice."];
            }

            // A job card: locked, open, and of this shop; its lines come into the sale whole.
            JobCard? card = null;

            if (request.JobCardId is { } requestedJobCardId)
            {
                // The job card row stays locked until the transaction commits or is disposed. The
                // interpolated SQL sends the id as a parameter.
                await db.Database.ExecuteSqlInterpolatedAsync(
                    $"SELECT 1 FROM job_cards WHERE \"Id\" = {requestedJobCardId} FOR UPDATE",
                    cancellationToken);
                card = await db.JobCards
                    .Include(c => c.Lines)
                    .FirstOrDefaultAsync(c => c.Id == requestedJobCardId, cancellationToken);

                if (card is null)
                {
                    errors["jobCardId"] = ["Job card not found."];
                }
                else if (!card.IsOpen)
                {
                    errors["jobCardId"] = [$"Job card {card.Number} is already {card.Status.ToString().ToLowerInvariant()}."];
                }
                else if (card.ShopId != shopId)
                {
                    errors["jobCardId"] = ["This job card belongs to another shop."];
                }
            }

            var cardLineIds = lines
                .Where(l => l.JobCardLineId is not null)
                .Select(l => l.JobCardLineId!.Value)
                .ToList();

            if (cardLineIds.Count > 0 && request.JobCardId is null)
            {
                errors["jobCardId"] = ["Choose the job card these lines belong to."];
            }
            else if (card is { IsOpen: true }
                && (cardLineIds.Distinct().Count() != card.Lines.Count || cardLineIds.Count != card.Lines.Count))
            {
                // Every job card line comes with its sale: this is what guarantees the two agree.
                errors["jobCardId"] = ["The job card has changed. Load it into the till again."];
            }

            // A deposit taken earlier is counted once, as one of this sale's payments: the job
            // card's, or else the booking of the tab.
            BarRoomBooking? booking = null;
            var takenDeposits = new List<SalePayment>();

            // Validation returned at 340 if any payment was rejected, and ValidatePayments builds
            // a payment for every request it accepts, so here payments[i] is the payment for
            // paymentRequests[i]. The bound on both counts keeps the index in range either way. A
            // second deposit payment in the same sale is refused through the takenDeposits count.
            for (var i = 0; i < paymentRequests.Count && i < payments.Count; i++)
            {
                if (paymentRequests[i].BookingDeposit != true)
                {
                    continue;
                }

                if (card is not null)
                {
                    if (!card.DepositOpen || payments[i].Amount != card.Deposit || takenDeposits.Count > 0)
                    {
                        errors["payments"] =
                            ["The job card's deposit was already counted, or its amount differs. Load the job card again."];

                        continue;
                    }

                    // The deposit keeps the method it was taken with, whatever method the client
                    // sent. A reference the client typed is kept, and the card's is used only when
                    // there is none.
                    payments[i].Method = card.DepositMethod.GetValueOrDefault();
                    payments[i].Reference ??= card.DepositReference;
                    takenDeposits.Add(payments[i]);

                    continue;
                }

                // The booking is loaded at most once, on the first deposit payment.
                if (booking is null && tab?.BookingId is { } bookingId)
                {
                    booking = await db.BarRoomBookings.FirstOrDefaultAsync(
                        b => b.Id == bookingId, cancellationToken);
                }

                // A missing tab, or a tab without a booking, leaves booking null and the deposit
                // is refused.
                if (booking is null || !booking.DepositOpen || payments[i].Amount != booking.Deposit
                    || takenDeposits.Count > 0)
                {
                    errors["payments"] =
                        ["The booking deposit was already counted, or its amount differs. Open the tab again."];
                }
                else
                {
                    payments[i].Method = booking.DepositMethod.GetValueOrDefault();
                    payments[i].Reference ??= booking.DepositReference;
                    takenDeposits.Add(payments[i]);
                }
            }

            // Mobile money codes claimed for this sale's payments.
            List<MobileMoneyRequest> mobileMoney =
                await MobileMoneyEndpoints.ClaimAsync(db, paymentRequests, payments, errors, cancellationToken);

            // Products whose stock is taken from another product.
            var links = await BarStock.GetLinksAsync(db, productIds, cancellationToken);

            // The prescription the sale leans on, checked before the products are locked.
            SalePrescription? prescription =
                await PharmacyRules.CheckSaleAsync(db, productIds, request.Prescription, errors, cancellationToken);

            // Linked source products are locked too, because their stock is what moves. The
            // products are locked before any stock is read for the check below.
            await StockLevels.LockProductsAsync(
                db, productIds.Concat(links.Values.Select(l => l.SourceProductId)), cancellationToken);

            Dictionary<Guid, Product> products = await db.Products
                .Include(p => p.TaxCategory)
                .Where(p => productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, cancellationToken);

            Customer? customer = null;

            if (request.CustomerId is not null)
            {
                customer = await db.Customers.FirstOrDefaultAsync(c => c.Id == request.CustomerId, cancellationToken);

                if (customer is null || !customer.IsActive)
                {
                    errors["customerId"] = ["The selected customer does not exist or is inactive."];
                }
            }

            // The sale is dated and priced no later than now.
            DateTimeOffset pricedAt = saleAt > recordedAt ? recordedAt : saleAt;

            // Happy-hour rules in force then; lines that ask for the happy-hour price also get the
            // rules that apply on request.
            List<Bar.HappyHour> happyHours =
                await pricing.ActiveRulesAsync(db, pricedAt, false, cancellationToken);
            // The second query runs only when a line asks for happy hour; otherwise the same rules
            // are reused.
            List<Bar.HappyHour> requestedHappyHours = lines.Any(l => l.HappyHour == true)
                ? await pricing.ActiveRulesAsync(db, pricedAt, true, cancellationToken)
                : happyHours;

            // Whether the business charges product tax at all (yes when there are no settings).
            bool chargesProductTax = (await Business.BusinessSettings.GetAsync(db, cancellationToken))?.ChargesProductTax ?? true;

            var paidTabLines = new List<(Guid SaleLineId, Bar.BarTabLine TabLine)>();
            var kitchenOrderItems = new List<Bar.KitchenItem>();
            Bar.RoomCharge? roomCharge = null;

            // The options chosen on each line, and what they add to the price.
            Dictionary<int, Bar.PickedChoices> pickedChoices =
                await Bar.BarChoices.ResolveAsync(
                    db,
                    lines.Select(l => (l.ProductId!.Value, l.Choices)).ToList(),
                    errors,
                    "lines",
                    cancellationToken);
            bool roomChargeTaken = false;

            // Version 7 ids are time-ordered. CreatedAt is the priced sale time, and RecordedAt is
            // when the server received it.
            var sale = new Sale
            {
                Id = Guid.CreateVersion7(),
                CustomerId = customer?.Id,
                ShopId = shopId,
                UserId = CurrentUser.Id(http),
                CreatedAt = pricedAt,
                RecordedAt = recordedAt,
                Note = saleNote
            };

            // Refused lines continue, so every line is reported. The sale is saved only if no
            // errors remain.
            for (var i = 0; i < lines.Count; i++)
            {
                SaleLineRequest lineRequest = lines[i];

                if (!products.TryGetValue(lineRequest.ProductId!.Value, out Product? product))
                {
                    errors[$"lines[{i}].productId"] = ["Product not found."];
                    continue;
                }

                // A job card line is sold as it stands on the card.
                JobCardLine? cardLine = null;

                if (lineRequest.JobCardLineId is { } jobCardLineId)
                {
                    cardLine = card?.Lines.FirstOrDefault(l => l.Id == jobCardLineId);

                    if (cardLine is null || cardLine.ProductId != product.Id || cardLine.Quantity != lineRequest.Quantity)
                    {
                        errors[$"lines[{i}].jobCardLineId"] =
                            ["This job card line has changed. Load the job card again."];

                        continue;
                    }
                }

                // Tying a sale line to a tab item is what makes it impossible to settle a tab item
                // in two sales at once (or settle it a second time later).
                BarTabLine? paidTabLine = null;

                if (lineRequest.TabLineId is { } tabLineId)
                {
                    paidTabLine = tab?.Lines.FirstOrDefault(l => l.Id == tabLineId);

                    if (paidTabLine is null || paidTabLine.Status != TabLineStatus.Open)
                    {
                        errors[$"lines[{i}].tabLineId"] =
                            ["This tab item is already paid or voided. Open the tab again."];
                        continue;
                    }

                    // The client sent the row it was OFFERED: same item, same quantity.
                    if (paidTabLine.ProductId != product.Id || paidTabLine.Quantity != lineRequest.Quantity)
                    {
                        errors[$"lines[{i}].tabLineId"] = ["This tab item has changed. Open the tab again."];
                        continue;
                    }
                }
                else if (!product.IsActive)
                {
                    errors[$"lines[{i}].productId"] = [$"\"{product.Name}\" is inactive and cannot be sold."];
                    continue;
                }

                // The room hire of the tab, at most once per sale, at the figure the client was shown.
                decimal? roomChargeAmount = null;

                if (lineRequest.RoomCharge == true)
                {
                    // The room charge is computed once per request with ??= and reused by later
                    // lines. It is computed at the real time, not the backdated sale time.
                    roomCharge ??= tab is null
                        ? null
                        : await Bar.RoomPricing.ForTabAsync(db, tab, recordedAt, cancellationToken);

                    // The checks run in order: no charge or already charged, then a second room
                    // line, then the wrong product or a quantity other than 1, then a free room,
                    // then a price that moved since the client was shown it.
                    string? roomError = roomCharge is null
                        ? "This tab has no room hire to charge, or it was already charged."
                        : roomChargeTaken
                            ? "The room hire is in the sale twice."
                            : roomCharge.ProductId != product.Id || lineRequest.Quantity != 1
                                ? "The room hire line is not right. Open the tab again."
                                : roomCharge.Charge <= 0
                                    ? "The room is free (minimum spend reached). Remove the room hire line."
                                    : lineRequest.RoomChargeAmount is { } offered && offered != roomCharge.Charge
                                        ? $"The room hire is now K {roomCharge.Charge:N2}. Open the tab again to update it."
                                        : null;

                    if (roomError is not null)
                    {
                        errors[$"lines[{i}].roomCharge"] = [roomError];
                        continue;
                    }

                    roomChargeAmount = roomCharge!.Charge;
                    roomChargeTaken = true;
                }

                // A phone sale may send its own unit price.
                decimal? manualUnitPrice = loan is not null && lineRequest.UnitPrice is { } given && given >= 0
                    ? given
                    : null;

                // Options count only on lines priced from the catalogue.
                Bar.PickedChoices? picked = paidTabLine is null && cardLine is null && roomChargeAmount is null
                    ? pickedChoices.GetValueOrDefault(i)
                    : null;

                // The price source, in order: the tab item's stored price, the job card line, the
                // room hire, a phone sale's typed price, then the catalogue price with happy hour
                // and options. A tab item is paid at the price it was put on the tab at.
                decimal unitPrice;

                if (paidTabLine is not null)
                {
                    unitPrice = paidTabLine.UnitPrice;
                }
                else if (cardLine is not null)
                {
                    unitPrice = cardLine.UnitPrice;
                }
                else if (roomChargeAmount is not null)
                {
                    unitPrice = roomChargeAmount.Value;
                }
                else if (manualUnitPrice is not null)
                {
                    unitPrice = manualUnitPrice.Value;
                }
                else
                {
                    unitPrice = Bar.BarPricing.PriceFor(product, lineRequest.HappyHour, happyHours, requestedHappyHours).Item1
                        + (picked?.ExtraPrice ?? 0);
                }

                string? lineChoices = paidTabLine?.Choices ?? picked?.Text;

                // A typed price that differs from the catalogue is flagged for the office.
                if (manualUnitPrice is { } typed && typed != product.UnitPrice)
                {
                    flags.Add(
                        $"\"{product.Name}\" sold at " +
                        $"K {typed:N2}, the price is now K {product.UnitPrice:N2}");
                }

                (PricedLine? computed, string? lineError) =
                    LinePricing.Price(product, lineRequest.Quantity!.Value, lineRequest.Discount ?? 0, unitPrice, chargesProductTax);

                if (computed is null)
                {
                    errors[$"lines[{i}].discount"] = [lineError!];
                }
                else
                {
                    Guid saleLineId = Guid.CreateVersion7();

                    // Tab items, room hire and job card lines are not sent to the kitchen again;
                    // only freshly rung items are.
                    if (paidTabLine is not null)
                    {
                        paidTabLines.Add((saleLineId, paidTabLine));
                    }
                    else if (roomChargeAmount is null && cardLine is null)
                    {
                        kitchenOrderItems.Add(new Bar.KitchenItem(
                            product.Id, product.Name, computed.Quantity, lineChoices,
                            Clean(lineRequest.Note)));
                    }

                    sale.Lines.Add(new SaleLine
                    {
                        Id = saleLineId,
                        SaleId = sale.Id,
                        ProductId = product.Id,
                        Sku = product.Sku,
                        ProductName = product.Name,
                        IsService = product.IsService,
                        Choices = lineChoices,
                        Quantity = computed.Quantity,
                        UnitPrice = computed.UnitPrice,
                        Discount = computed.Discount,
                        LineTotal = computed.LineTotal,
                        TaxName = computed.TaxName,
                        TaxRate = computed.TaxRate,
                        TaxAmount = computed.TaxAmount
                    });
                }
            }

            // What each goods line takes out of stock (a linked product takes another's stock).
            // Tab items already left stock when they were put on the tab, and a service takes none.
            var fromTab = paidTabLines.Select(p => p.SaleLineId).ToHashSet();

            // Tab items are excluded because their stock already left. A service is excluded
            // unless it is linked, since a linked service draws stock from its source product.
            Dictionary<Guid, decimal> deduction = BarStock.ToStock(
                sale.Lines
                    .Where(l => !fromTab.Contains(l.Id) && (!l.IsService || links.ContainsKey(l.ProductId)))
                    .Select(l => (l.ProductId, l.Quantity)),
                links);

            // Short stock refuses a till sale; on a phone sale it is only flagged.
            if (loan is null)
            {
                string[] stockErrors =
                    await BarEndpoints.StockErrorsAsync(db, deduction, shopId, cancellationToken);

                if (stockErrors.Length > 0)
                {
                    errors["stock"] = stockErrors;
                }
            }
            else if (deduction.Count > 0)
            {
                var onHand = await StockLevels.GetOnHandAsync(db, deduction.Keys, shopId, cancellationToken);

                // A product with no stock figure counts as 0 on hand, so any deduction from it is
                // flagged.
                var shortIds = deduction
                    .Where(n => onHand.GetValueOrDefault(n.Key) < n.Value)
                    .Select(n => n.Key)
                    .ToHashSet();

                if (shortIds.Count > 0)
                {
                    var lowNames = await db.Products
                        .AsNoTracking()
                        .Where(p => shortIds.Contains(p.Id))
                        .Select(p => p.Name)
                        .ToListAsync(cancellationToken);

                    flags.Add($"stock below zero: {string.Join(", ", lowNames)}");
                }
            }

            // Storing the client's id is what lets a resend be found by the replay check at the
            // top.
            sale.ClientSaleId = request.ClientSaleId;

            if (loan is not null)
            {
                // Place and time flags are not raised for admins.
                if (!CurrentUser.IsAdmin(http))
                {
                    flags.AddRange(await PhoneSales.PlaceAndTimeFlagsAsync(
                        db, loan, saleAt, request.Latitude, request.Longitude, cancellationToken));
                }

                string attention = string.Join("; ", flags);
                sale.SalesPhoneId = loan.Id;
                // Example: a receipt of 40 characters keeps its first 30, and flags are cut at
                // 1000.
                sale.PhoneReceipt = request.PhoneReceipt?.Trim() is { Length: > 0 } pr
                    ? pr[..Math.Min(pr.Length, 30)] : null;
                sale.PhoneFlags = attention.Length == 0 ? null : attention[..Math.Min(attention.Length, 1000)];
            }

            // A sale that pays the last open items of a tab has to carry its room hire.
            bool closesTab = tab is not null
                && tab.Lines
                    .Where(l => l.Status == TabLineStatus.Open)
                    .All(l => paidTabLines.Any(p => p.TabLine == l));

            // The room charge is computed here only when no line of this sale took it.
            if (closesTab && !roomChargeTaken && await Bar.RoomPricing.ForTabAsync(db, tab!, recordedAt, cancellationToken) is
                { Charge: > 0 } unchargedRoom)
            {
                errors["roomCharge"] = [$"Plus the room hire: K {unchargedRoom.Charge:N2} for {unchargedRoom.RoomName}, {unchargedRoom.From.ToLocalTime():HH:mm} to {unchargedRoom.To.ToLocalTime():HH:mm} ({unchargedRoom.TimeText}). This payment closes the tab, so the room hire must be in it. Open the tab again to add it."];
            }

            // Subtotal is before discounts. Example: a line total of 90 with a discount of 10 adds
            // 100 to the subtotal.
            sale.Subtotal = sale.Lines.Sum(l => l.LineTotal + l.Discount);
            sale.DiscountTotal = sale.Lines.Sum(l => l.Discount);
            sale.Total = sale.Lines.Sum(l => l.LineTotal);
            sale.TaxTotal = sale.Lines.Sum(l => l.TaxAmount);

            // Payments may not exceed the total; anything unpaid goes on a named customer's credit,
            // where the shop allows credit.
            decimal paidNow = payments.Sum(p => p.Amount);

            // Payments are never more than the total, so the records hold no change given back.
            if (paidNow > sale.Total)
            {
                errors["payments"] = [$"Payments (K {paidNow:N2}) are more than the sale total (K {sale.Total:N2})."];
            }
            else if (paidNow < sale.Total && (await Business.BusinessSettings.GetAsync(db, cancellationToken))
                is { CustomerCreditAllowed: false })
            {
                errors["payments"] =
                    ["This shop doesn't sell on credit: take the full amount (Settings → Business)."];
            }
            else if (paidNow < sale.Total && customer is null && !errors.ContainsKey("customerId"))
            {
                errors["customerId"] = ["Choose a customer to put the unpaid balance on credit."];
            }

            if (errors.Count > 0)
            {
                return Results.ValidationProblem(errors);
            }

            foreach (SalePayment payment in payments)
            {
                payment.SaleId = sale.Id;
                payment.ShopId = shopId;
                payment.UserId = CurrentUser.Id(http);
                // WHEN the money changed hands (same as the sale): backdating the sale alone would
                // misstate daily takings by every payment taken at the real time.
                payment.ReceivedAt = pricedAt;
                sale.Payments.Add(payment);
            }

            foreach (MobileMoneyRequest claim in mobileMoney)
            {
                claim.SaleId = sale.Id;
            }

            // A deposit keeps when and by whom it was taken.
            foreach (SalePayment deposit in takenDeposits)
            {
                if (card is not null)
                {
                    // This loop runs after the payments loop above, and the deposits are the same
                    // objects. It overwrites the pricedAt and user set there with when, and by
                    // whom, the deposit was actually taken.
                    deposit.ReceivedAt = card.DepositReceivedAt ?? pricedAt;
                    deposit.UserId = card.DepositReceivedByUserId ?? deposit.UserId;
                    card.DepositSaleId = sale.Id;
                }
                else
                {
                    deposit.ReceivedAt = booking!.DepositReceivedAt ?? pricedAt;
                    deposit.UserId = booking.DepositReceivedByUserId ?? deposit.UserId;
                    booking.DepositSaleId = sale.Id;
                }
            }

            db.Sales.Add(sale);

            if (prescription is not null)
            {
                prescription.SaleId = sale.Id;
                db.SalePrescriptions.Add(prescription);
            }

            // The job card is invoiced by this sale.
            if (card is not null)
            {
                // Each note source uses ??=, so the first to set it wins. A typed sale note beats
                // the job card, the job card beats the tab, and the tab beats the takeaway.
                // Reordering these blocks changes which note is kept.
                sale.Note ??= $"Job card {card.Number}{(card.Plate is null ? "" : $", {card.Plate}")}";
                card.Status = JobCardStatus.Invoiced;
                card.SaleId = sale.Id;
                card.UpdatedAt = recordedAt;
            }

            // The paid tab items, and the tab itself once nothing on it is left open.
            if (tab is not null)
            {
                sale.Note ??= $"Tab {tab.Number}";

                foreach ((Guid saleLineId, Bar.BarTabLine tabLine) in paidTabLines)
                {
                    tabLine.Status = TabLineStatus.Paid;
                    tabLine.SaleId = sale.Id;
                }

                if (roomChargeTaken)
                {
                    tab.RoomChargedAt = recordedAt;
                    tab.RoomCharge = roomCharge!.Charge;
                }

                // This runs after the paid items are marked, so it sees this sale's payments.
                if (tab.Lines.All(l => l.Status != TabLineStatus.Open))
                {
                    // Room settlement runs before the tab is marked closed.
                    await Bar.RoomTabs.SettleOnCloseAsync(
                        db, tab, recordedAt, roomChargeTaken, cancellationToken);

                    tab.Status = TabStatus.Closed;
                    tab.ClosedAt = recordedAt;
                }
            }

            // The fiscal document is queued before the save below, so it is committed together
            // with the sale or not at all.
            FiscalDocument? fiscal = await FiscalData.QueueSaleAsync(db, sale.Id, cancellationToken);

            foreach ((Guid productId, decimal quantity) in deduction)
            {
                db.StockMovements.Add(new StockMovement
                {
                    Id = Guid.CreateVersion7(),
                    ProductId = productId,
                    Type = StockMovementType.Sale,
                    ReasonCode = StockReasons.Sale.Code,
                    Quantity = -quantity,
                    SaleId = sale.Id,
                    // Stock leaves the shop the sale was made in.
                    ShopId = shopId,
                    UserId = CurrentUser.Id(http),
                    CreatedAt = pricedAt
                });
            }

            // The pharmacy batches the deducted stock is taken from.
            await PharmacyBatches.TakeAsync(db, deduction, shopId, cancellationToken);

            if (callerName is not null)
            {
                sale.Note ??= callerPhone is null
                    ? $"Takeaway: {callerName}"
                    : $"Takeaway: {callerName}, {callerPhone}";
            }

            // The kitchen order is added after this save and reads sale.Number. Both saves share
            // one transaction, so a failure in either leaves nothing behind.
            await db.SaveChangesAsync(cancellationToken);

            Bar.KitchenOrder? kitchenOrder = await Bar.KitchenOrders.AddAsync(
                db,
                callerName is not null ? Bar.KitchenOrderKind.Takeaway : Bar.KitchenOrderKind.Counter,
                callerName is not null ? $"Takeaway: {callerName}" : $"Counter sale #{sale.Number}",
                callerName,
                callerPhone,
                null,
                null,
                sale.Id,
                shopId,
                CurrentUser.Id(http),
                recordedAt,
                kitchenOrderItems,
                cancellationToken);

            if (kitchenOrder is not null)
            {
                await db.SaveChangesAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);

            // This is for the response only; nothing is saved after the commit.
            sale.Customer = customer;

            // Wake the fiscal worker so the queued document goes out now.
            if (fiscal is not null)
            {
                // This runs only after the commit, so the worker never picks up a document whose
                // sale could still roll back.
                Fiscal.FiscalWorker.Wake();
            }

            string location = $"/sales/{sale.Id}";

            // The receipt's fiscal status is returned with the sale.
            string? servedBy = http.User.Identity?.Name;
            SaleFiscalResponse? fiscalResponse =
                await FiscalEndpoints.ForSaleAsync(db, sale.Id, cancellationToken);

            return Results.Created(location, ToResponse(sale, servedBy, fiscalResponse) with
            {
                KitchenOrderNumber = kitchenOrder?.Number
            });
        }
        finally
        {
            // No-op once committed; on an error before that, it puts the txn back.
            await transaction.DisposeAsync();
        }
    }

    private static async Task<IResult> AddPaymentAsync(
        Guid id,
        PaymentRequest request,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        (Guid? shopId, IResult? shopError) = await ShopContext.ForWriteAsync(http, db, cancellationToken);

        if (shopError is not null)
        {
            return shopError;
        }

        var errors = new Dictionary<string, string[]>();
        List<SalePayment> payments = ValidatePayments(new[] { request }, errors);

        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // The paid check and the insert below share one transaction on the sale's row, so two
        // payments cannot both see "still owing" and leave the sale overpaid.
        await using IDbContextTransaction transaction =
            await db.Database.BeginTransactionAsync(cancellationToken);

        // The row is locked before the sale is loaded, so a second payment for the same sale waits
        // here until this one commits. It then reads the payments as they stand after that commit.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT 1 FROM sales WHERE \"Id\" = {id} FOR UPDATE", cancellationToken);

        Sale? sale = await LoadSaleAsync(db, id, cancellationToken);

        if (sale is null)
        {
            return Results.NotFound(new ApiErrorDto("Sale not found."));
        }

        // Settle the BALANCE — lines less returns: a return lowers both together,
        // so returning and paying settle rather than overpay.
        decimal balance = sale.Total - sale.ReturnedTotal
            - sale.Payments.Sum(p => p.Amount);

        // Example: a total of 100, 20 returned and 50 paid leaves a balance of 30. A payment of 30
        // is accepted and 31 is refused.
        SalePayment payment = payments[0];

        // Returning here disposes the transaction uncommitted, which releases the row lock.
        if (balance <= 0)
        {
            return Results.Conflict(new ApiErrorDto("This sale is already fully paid."));
        }

        // A mobile money code paying this sale is claimed for it.
        List<MobileMoneyRequest> mobileMoney =
            await MobileMoneyEndpoints.ClaimAsync(db, [request], payments, errors, cancellationToken);

        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        foreach (MobileMoneyRequest claim in mobileMoney)
        {
            claim.SaleId = sale.Id;
        }

        // Nothing is saved on this path, and the transaction is disposed uncommitted.
        if (payment.Amount > balance)
        {
            var overError = new Dictionary<string, string[]>
            {
                ["amount"] = [$"The balance is K {balance:N2}; the payment cannot be more than that."]
            };

            return Results.ValidationProblem(overError);
        }

        payment.SaleId = sale.Id;
        payment.ShopId = shopId;
        payment.UserId = CurrentUser.Id(http);
        // A later payment is dated when it is taken, unlike the payments taken with the sale.
        payment.ReceivedAt = DateTimeOffset.UtcNow;

        db.SalePayments.Add(payment);

        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        string? servedBy = await ServedByAsync(db, sale, cancellationToken);
        SaleFiscalResponse? fiscal = await FiscalEndpoints.ForSaleAsync(db, sale.Id, cancellationToken);

        return Results.Ok(ToResponse(sale, servedBy, fiscal));
    }

    // A sale's payments: a known method, an amount above zero, a reference trimmed.
    internal static List<SalePayment> ValidatePayments(
        IReadOnlyList<PaymentRequest> requests,
        Dictionary<string, string[]> errors)
    {
        var payments = new List<SalePayment>();

        for (var i = 0; i < requests.Count; i++)
        {
            PaymentRequest request = requests[i];
            string? reference = string.IsNullOrWhiteSpace(request.Reference) ? null : request.Reference.Trim();

            // Names match without regard to case and after trimming. A number does not match,
            // because a method's ToString is its name.
            PaymentMethod? method = Enum.GetValues<PaymentMethod>()
                .Select(m => (PaymentMethod?)m)
                .FirstOrDefault(m => string.Equals(m.ToString(), request.Method?.Trim(), StringComparison.OrdinalIgnoreCase));

            if (method is null)
            {
                errors[$"payments[{i}].method"] =
                    [$"Payment method must be one of: {string.Join(", ", Enum.GetNames<PaymentMethod>())}."];
            }

            if (request.Amount is null or <= 0)
            {
                errors[$"payments[{i}].amount"] = ["Payment amount must be more than zero."];
            }
            else if (!Money.HasAtMostTwoDecimals(request.Amount.Value))
            {
                errors[$"payments[{i}].amount"] = ["Payment amount can have at most 2 decimal places."];
            }

            if (reference is not null && reference.Length > 100)
            {
                errors[$"payments[{i}].reference"] = ["Reference must be at most 100 characters."];
            }

            // A payment with only a reference error is still built, but the errors stop the
            // caller.
            if (method is { } chosen && request.Amount is { } amount && amount > 0)
            {
                payments.Add(
                    new SalePayment
                    {
                        Id = Guid.CreateVersion7(),
                        Method = chosen,
                        Amount = amount,
                        Reference = reference
                    });
            }
        }

        return payments;
    }

    private static Task<Sale?> LoadSaleAsync(DaltanoDbContext db, Guid id, CancellationToken cancellationToken)
    {
        // The split query loads lines and payments separately, avoiding a row per line-payment
        // pair.
        return db.Sales
            .Include(s => s.Customer)
            .Include(s => s.Lines)
            .Include(s => s.Payments)
            .AsSplitQuery()
            .FirstOrDefaultAsync(s => s.Id == id, cancellationToken);
    }

    private static string StockMessage(string name, decimal onHand, decimal needed)
    {
        return $"Not enough stock for \"{name}\": {onHand:0.###} on hand, {needed:0.###} needed.";
    }

    public static string PaymentStatus(decimal total, decimal paid)
    {
        // A sale with a total of 0 counts as Paid, since any amount paid covers it.
        return paid >= total ? "Paid" : paid > 0 ? "PartlyPaid" : "Unpaid";
    }

    /// <summary>
    /// Who rang the sale up: the display name of the user recorded on the sale.
    /// </summary>
    private static Task<string?> ServedByAsync(
        DaltanoDbContext db, Sale sale, CancellationToken cancellationToken)
    {
        return db.Users
            .Where(u => u.Id == sale.UserId)
            .Select(u => u.DisplayName)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Only spaces are collapsed, and whitespace alone gives null.
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : string.Join(' ', value.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    private static SaleResponse ToResponse(Sale sale, string? servedBy, SaleFiscalResponse? fiscal = null)
    {
        decimal paid = sale.Payments.Sum(p => p.Amount);

        return new SaleResponse(
            sale.Id,
            sale.Number,
            sale.CreatedAt,
            sale.CustomerId,
            sale.Customer?.Name,
            sale.Subtotal,
            sale.DiscountTotal,
            sale.Total,
            sale.TaxTotal,
            paid,
            sale.Total - sale.ReturnedTotal - paid,
            PaymentStatus(sale.Total - sale.ReturnedTotal, paid),
            sale.Note,
            sale.Lines.Select(l => new SaleLineResponse(
                    l.ProductId,
                    l.Sku,
                    l.ProductName,
                    l.Quantity,
                    l.UnitPrice,
                    l.Discount,
                    l.LineTotal,
                    l.TaxName,
                    l.TaxRate,
                    l.TaxAmount,
                    l.Choices))
                .ToList(),
            sale.Payments
                .Where(p => p.Amount > 0)
                .OrderBy(p => p.ReceivedAt)
                .Select(p => new SalePaymentResponse(p.Method.ToString(), p.Amount, p.Reference, p.ReceivedAt))
                .ToList(),
            servedBy,
            fiscal,
            sale.ReturnedTotal);
    }

#pragma warning restore CA1506
}
