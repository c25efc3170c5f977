using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Bar;
using ZalveRex.Api.Business;
using ZalveRex.Api.Data;
using ZalveRex.Api.Fiscal;
using ZalveRex.Api.Inventory;
using ZalveRex.Api.Pharmacy;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Taxes;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Sales;

/// Takes goods back. A return is its own record (SaleReturn) against the
/// sale. What came back per line is summed from the returns on record,
/// which is what keeps two tills from crediting the same goods twice.
public static class ReturnEndpoints
{
    /// The money-back method that puts the value onto what the
    /// customer owes instead of handing cash or a card back. Ignores
    /// case: tools type it.
    public const string Account = "Account";

    public static IEndpointRouteBuilder MapReturnEndpoints(this IEndpointRouteBuilder app)
    {
        var sales = app.MapGroup("/sales");
        sales.MapGet("/{id:guid}/returnable", GetReturnableAsync);
        sales.MapGet("/{id:guid}/returns", GetSaleReturnsAsync);
        sales.MapPost("/{id:guid}/returns", CreateReturnAsync);

        var group = app.MapGroup("/returns");
        group.MapGet("/{id:guid}", GetReturnAsync);
        group.MapGet("/by-number/{number:long}", GetReturnByNumberAsync);
        return app;
    }

    /// What a return came to for one sale line so far.
    private sealed record ReturnedSoFar(decimal Quantity, decimal LineTotal, decimal Discount);

    /// One sale with the returns already on record and how much of its
    /// money is still owed. Loaded once and used both to show what is
    /// returnable and to check a return that is about to be recorded.
    private sealed record SaleState(
        Sale Sale,
        Dictionary<Guid, ReturnedSoFar> Returned,
        decimal PaidNet,
        decimal Balance);

    /// The sale with its lines and every return so far, or null when it
    /// isn't there. The sale row is tracked when asked (the return is about
    /// to change it); the rest never are.
    private static async Task<SaleState?> LoadStateAsync(
        DaltanoDbContext db, Guid saleId, bool track, CancellationToken ct)
    {
        // Only the sale row is tracked. The return sums below are always read without tracking.
        var query = track ? db.Sales : db.Sales.AsNoTracking();
        var sale = await query
            .Include(s => s.Customer)
            .Include(s => s.Lines)
            .Include(s => s.Payments)
            .AsSplitQuery()
            .FirstOrDefaultAsync(s => s.Id == saleId, ct);
        if (sale is null) return null;

        var returned = await db.SaleReturnLines.AsNoTracking()
            .Where(l => db.SaleReturns.Any(r => r.Id == l.ReturnId && r.SaleId == saleId))
            .GroupBy(l => l.SaleLineId)
            .Select(g => new
            {
                SaleLineId = g.Key,
                Quantity = g.Sum(l => l.Quantity),
                LineTotal = g.Sum(l => l.LineTotal),
                Discount = g.Sum(l => l.Discount)
            })
            .ToDictionaryAsync(
                x => x.SaleLineId,
                x => new ReturnedSoFar(x.Quantity, x.LineTotal, x.Discount),
                ct);

        var paid = sale.Payments.Sum(p => p.Amount);
        // Payments include earlier refunds as negative amounts, so paid is net of them. Worked
        // example: Total 100, ReturnedTotal 20, paid 50 gives a balance of 30 still owed.
        var balance = sale.Total - sale.ReturnedTotal - paid;
        return new SaleState(sale, returned, paid, balance);
    }

    /// Why recording this return needs a manager's approval (null = it
    /// doesn't): the user may not take returns without one, or the sale
    /// is older than the business's return window.
    private static string? ApprovalReason(
        HttpContext http, BusinessSettings? settings, Sale sale)
    {
        // A user who may approve returns never needs a second person. A user with neither right
        // always needs one, whatever the sale's age.
        if (CurrentUser.Has(http, "ApproveReturns")) return null;
        if (!CurrentUser.Has(http, "ReturnsWithoutApproval")) return "Returns are approved by a manager.";

        // With no settings the window is 30 days. A window of 0 or less turns the age check off.
        var days = settings?.ReturnDays ?? 30;
        if (days > 0 && sale.CreatedAt < DateTimeOffset.UtcNow.AddDays(-days))
            return $"This sale is more than {days} days old: a manager must approve the return.";

        return null;
    }

    private static async Task<IResult> GetReturnableAsync(
        Guid id, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        var state = await LoadStateAsync(db, id, track: false, ct);
        if (state is null) return Results.NotFound(new { error = "Sale not found." });
        var sale = state.Sale;

        // Only the shop that made the sale can see what is returnable. The write path repeats this
        // check under the lock.
        if (sale.ShopId != ShopContext.From(http))
            return Results.Conflict(new
            {
                error = "This sale was made in another shop: take the return there."
            });

        var settings = await BusinessSettings.GetAsync(db, ct);

        var lines = sale.Lines
            .OrderBy(l => l.Id)
            .Select(l =>
            {
                var done = state.Returned.GetValueOrDefault(l.Id);
                // Returned and remaining quantities come from the return lines on record, not from
                // the sale line.
                var returned = done?.Quantity ?? 0m;
                return new ReturnableLineResponse(
                    l.Id, l.ProductId, l.Sku, l.ProductName, l.IsService,
                    l.Quantity, returned, l.Quantity - returned, l.UnitPrice, l.Discount,
                    l.LineTotal, done?.LineTotal ?? 0m);
            })
            .ToList();

        return Results.Ok(new ReturnableSaleResponse(
            sale.Id, sale.Number, sale.CreatedAt, sale.CustomerId, sale.Customer?.Name,
            sale.Total, sale.ReturnedTotal, state.PaidNet, state.Balance,
            ApprovalReason(http, settings, sale), lines,
            ReturnReasons.All.Select(r => new ReturnReasonResponse(r.Item1, r.Item2)).ToList()));
    }

    /// Takes goods back. One transaction: lock the sale row (which also
    /// locks out another return of the same sale), re-check what can still
    /// be returned, record the return and its refunds, grow the sale's
    /// ReturnedTotal, and put the sellable goods back in stock.
    private static async Task<IResult> CreateReturnAsync(
        Guid id, CreateReturnRequest request, HttpContext http, DaltanoDbContext db,
        CancellationToken ct)
    {
        var (shopId, denied) = await ShopContext.ForWriteAsync(http, db, ct);
        if (denied is not null) return denied;

        var errors = new Dictionary<string, string[]>();

        var reason = request.ReasonCode?.Trim();
        var note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim();
        var lineRequests = request.Lines ?? [];
        var refunds = request.Refunds ?? [];

        // Reason "07" needs a note. Any code that ReturnReasons doesn't name is refused.
        if (ReturnReasons.NameOf(reason) is null)
            errors["reasonCode"] = ["Choose why the goods came back."];
        else if (reason == "07" && note is null)
            errors["note"] = ["Say why the goods came back."];
        if (note is not null && note.Length > SaleReturn.NoteMaxLength)
            errors["note"] = [$"The note can have at most {SaleReturn.NoteMaxLength} characters."];

        if (lineRequests.Count == 0)
            errors["lines"] = ["Choose what is coming back."];

        for (var i = 0; i < lineRequests.Count; i++)
        {
            var line = lineRequests[i];
            if (line.SaleLineId is null)
                errors[$"lines[{i}].saleLineId"] = ["Choose the item."];
            // "is not > 0m" also rejects a missing quantity, so Quantity!.Value further down is
            // never null.
            if (line.Quantity is not > 0m)
                errors[$"lines[{i}].quantity"] = ["Quantity must be more than zero."];
            else if (!Money.HasAtMostThreeDecimals(line.Quantity.Value))
                errors[$"lines[{i}].quantity"] = ["Quantity can have at most 3 decimal places."];
        }
        // One sale line may appear only once per return. Otherwise two rows for the same line
        // would each be checked against the same "left" and could together exceed it.
        if (lineRequests.Where(l => l.SaleLineId is not null)
                .GroupBy(l => l.SaleLineId).Any(g => g.Count() > 1))
            errors["lines"] = ["The same item is in the return twice."];

        var parsed = new List<(string Key, PaymentMethod? Method, decimal Amount, string? Reference)>();
        for (var i = 0; i < refunds.Count; i++)
        {
            var refund = refunds[i];
            var key = refund.Method?.Trim();
            var method = Enum.TryParse<PaymentMethod>(key, ignoreCase: true, out var parsedMethod)
                && Enum.IsDefined(parsedMethod)
                    ? parsedMethod
                    : (PaymentMethod?)null;
            var onAccount = string.Equals(key, Account, StringComparison.OrdinalIgnoreCase);
            var reference = string.IsNullOrWhiteSpace(refund.Reference) ? null : refund.Reference.Trim();

            if (method is null && !onAccount)
                errors[$"refunds[{i}].method"] = ["How does the money go back: Cash, MobileMoney, Card or Account?"];
            if (refund.Amount is not > 0m)
                errors[$"refunds[{i}].amount"] = ["The amount must be more than zero."];
            else if (!Money.HasAtMostTwoDecimals(refund.Amount.Value))
                errors[$"refunds[{i}].amount"] = ["The amount can have at most 2 decimal places."];

            if (reference is not null && reference.Length > 100)
                errors[$"refunds[{i}].reference"] = [$"Reference must be at most {100} characters."];

            // Only rows with a known method and a positive amount are kept. Rows that fail are
            // already in errors, so parsed is used only when errors is empty.
            if ((method is not null || onAccount) && refund.Amount is > 0m)
                parsed.Add((onAccount ? Account : method!.Value.ToString(),
                            method,
                            refund.Amount.Value, reference));
        }

        // Nothing to say how the money comes back with and nothing else
        // wrong: ask for it plainly instead of rejecting a return with no
        // refund rows.
        if (parsed.Count == 0 && !errors.Keys.Any(k => k.StartsWith("refunds")))
            errors["refunds"] = ["Say how the money goes back."];

        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // Locks the sale row for the rest of the transaction, so the sums
        // checked below can't move under this request.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        // Lock the sale row before anything is read inside the transaction. Two tills returning
        // the same sale then run one after the other, and the second sees the first one's return
        // lines and ReturnedTotal. Without the lock, both could pass the "left" check below and
        // credit the same goods twice.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT 1 FROM sales WHERE \"Id\" = {id} FOR UPDATE", ct);

        // The sale is tracked here so that growing ReturnedTotal further down is saved by the same
        // SaveChangesAsync. The return sums are read after the lock, so they include every
        // committed return.
        var state = await LoadStateAsync(db, id, track: true, ct);
        if (state is null) return Results.NotFound(new { error = "Sale not found." });
        var sale = state.Sale;

        if (sale.ShopId != shopId)
            return Results.Conflict(new
            {
                error = "This sale was made in another shop: take the return there."
            });

        var settings = await BusinessSettings.GetAsync(db, ct);
        Guid? approvedBy = null;
        var approvalReason = ApprovalReason(http, settings, sale);
        if (approvalReason is not null)
        {
            var (approver, error) = await CheckApproverAsync(db, request.ApproverUsername, request.ApproverPassword, ct);
            if (approver is null)
            {
                // Keeps the failed-password count and any lock; nothing else has changed yet.
                await transaction.CommitAsync(ct);
                return Results.Json(
                    new { error, needsApproval = true, reason = approvalReason },
                    statusCode: StatusCodes.Status403Forbidden);
            }
            approvedBy = approver;
        }

        var at = DateTimeOffset.UtcNow;
        var ret = new SaleReturn
        {
            Id = Guid.CreateVersion7(),
            SaleId = sale.Id,
            ShopId = sale.ShopId,
            UserId = CurrentUser.Id(http),
            ApprovedByUserId = approvedBy,
            CreatedAt = at,
            ReasonCode = reason!,
            Note = note
        };

        for (var i = 0; i < lineRequests.Count; i++)
        {
            var wanted = lineRequests[i];
            // Whether each line belongs to the sale is checked only after the lock, against the
            // sale as just loaded.
            var saleLine = sale.Lines.FirstOrDefault(l => l.Id == wanted.SaleLineId);
            if (saleLine is null)
            {
                errors[$"lines[{i}].saleLineId"] = ["This item is not on the sale."];
                continue;
            }

            // A line with no return on record counts as nothing returned yet.
            var done = state.Returned.GetValueOrDefault(saleLine.Id) ?? new ReturnedSoFar(0m, 0m, 0m);
            var left = saleLine.Quantity - done.Quantity;
            var quantity = wanted.Quantity!.Value;
            if (quantity > left)
            {
                // With nothing left the item is reported as already returned; otherwise the
                // message gives how much can still come back.
                errors[$"lines[{i}].quantity"] = [left <= 0m
                    ? $"\"{saleLine.ProductName}\" was already returned."
                    : $"Only {left:0.###} of \"{saleLine.ProductName}\" can come back."];
                continue;
            }

            // Full quantity back takes the remaining money whole, so the
            // sale's lines always add up to its ReturnedTotal to the cent.
            var lineTotal = quantity == left
                ? saleLine.LineTotal - done.LineTotal
                : Money.Round(saleLine.LineTotal * quantity / saleLine.Quantity);
            // The discount is split the same way as the line total, so the returned discounts also
            // add up exactly to the line's discount.
            var discount = quantity == left
                ? saleLine.Discount - done.Discount
                : Money.Round(saleLine.Discount * quantity / saleLine.Quantity);

            ret.Lines.Add(new SaleReturnLine
            {
                Id = Guid.CreateVersion7(),
                ReturnId = ret.Id,
                SaleLineId = saleLine.Id,
                ProductId = saleLine.ProductId,
                Sku = saleLine.Sku,
                ProductName = saleLine.ProductName,
                IsService = saleLine.IsService,
                Quantity = quantity,
                UnitPrice = saleLine.UnitPrice,
                Discount = discount,
                LineTotal = lineTotal,
                TaxName = saleLine.TaxName,
                TaxRate = saleLine.TaxRate,
                TaxAmount = TaxMath.TaxIncluded(lineTotal, saleLine.TaxRate),
                Restock = wanted.Restock ?? !saleLine.IsService
            });
        }

        ret.Total = ret.Lines.Sum(l => l.LineTotal);
        ret.TaxTotal = ret.Lines.Sum(l => l.TaxAmount);

        // Rows with no PaymentMethod are the Account rows (see the parse above). They reduce what
        // is owed instead of handing money back.
        var refundedToCustomer = parsed.Where(r => r.Method is not null).Sum(r => r.Amount);
        var offAccount = parsed.Where(r => r.Method is null).Sum(r => r.Amount);
        ret.OffAccount = offAccount;

        if (errors.Count == 0)
        {
            // The money going back must account for the goods coming back,
            // to the cent: a return nobody hands money back on is not
            // modelled, and money can't go back that didn't come in.
            if (refundedToCustomer + offAccount != ret.Total)
                errors["refunds"] =
                    [$"The money going back (K {refundedToCustomer + offAccount:N2}) " +
                     $"must equal the value of the goods returned (K {ret.Total:N2})."];
            else if (refundedToCustomer > state.PaidNet)
                errors["refunds"] = [state.PaidNet <= 0m
                    ? "Nothing was paid for this sale: take it off what the customer owes."
                    : $"Only K {state.PaidNet:N2} was paid for this sale: take the rest off what the customer owes."];
            else if (offAccount > state.Balance)
                errors["refunds"] = [state.Balance <= 0m
                    ? "This sale is paid: hand the money back instead."
                    : $"Only K {state.Balance:N2} is owed on this sale: hand the rest back."];
        }

        if (errors.Count > 0) return Results.ValidationProblem(errors);

        db.SaleReturns.Add(ret);
        sale.ReturnedTotal += ret.Total;

        foreach (var r in parsed.Where(r => r.Method is not null))
            db.SalePayments.Add(new SalePayment
            {
                Id = Guid.CreateVersion7(),
                SaleId = sale.Id,
                ShopId = shopId,
                UserId = CurrentUser.Id(http),
                Method = r.Method!.Value,
                Amount = -r.Amount,
                Reference = r.Reference,
                ReceivedAt = at,
                ReturnId = ret.Id
            });

        // What goes back to the shelf: every line marked for restocking
        // that is goods, or a service that draws on bar stock.
        var restocked = ret.Lines.Where(l => l.Restock).ToList();
        if (restocked.Count > 0)
        {
            var links = await BarStock.GetLinksAsync(
                db, restocked.Select(l => l.ProductId).Distinct().ToList(), ct);
            // Services reach stock only when BarStock links them to products. Other services are
            // left out even when marked for restocking.
            var stock = BarStock.ToStock(
                restocked.Where(l => !l.IsService || links.ContainsKey(l.ProductId))
                         .Select(l => (l.ProductId, l.Quantity)),
                links);

            foreach (var (productId, quantity) in stock)
                db.StockMovements.Add(new StockMovement
                {
                    Id = Guid.CreateVersion7(),
                    ProductId = productId,
                    Type = StockReasons.CustomerReturn.Type,
                    ReasonCode = StockReasons.CustomerReturn.Code,
                    Reason = $"Return of sale #{sale.Number}",
                    Quantity = quantity,
                    SaleId = sale.Id,
                    ShopId = sale.ShopId,
                    UserId = CurrentUser.Id(http),
                    CreatedAt = at
                });

            await PharmacyBatches.PutBackAsync(db, stock, sale.ShopId, ct);
        }

        var fiscal = await FiscalData.QueueCreditNoteAsync(db, sale.Id, ret.Id, ct);
        // Save first and commit next. The fiscal worker is only woken after the commit, so it
        // finds the queued credit note when it runs.
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        if (fiscal is not null) FiscalWorker.Wake();

        var location = $"/returns/{ret.Id}";
        var response = await ToResponseAsync(db, ret.Id, ct);
        return Results.Created(location, response);
    }

    /// Who's going to approve. A user whose position may not approve
    /// returns can't be used to: the password they type decides
    /// whether a threshold is lifted, so it has to belong to someone
    /// with the right to.
    private static async Task<(Guid? Id, string Error)> CheckApproverAsync(
        DaltanoDbContext db, string? username, string? password, CancellationToken ct)
    {
        // Usernames are matched in lower case with spaces trimmed, so this assumes they are stored
        // that way.
        var name = (username ?? "").Trim().ToLowerInvariant();
        if (name.Length == 0 || string.IsNullOrEmpty(password))
            return (null, "A manager must approve: enter the manager's user name and password.");

        var user = await db.Users.FirstOrDefaultAsync(u => u.Username == name, ct);
        var now = DateTimeOffset.UtcNow;
        if (user is null)
        {
            // Hashing and verifying even when no such user exists makes an unknown name take about
            // as long as a wrong password. Both cases return the same message.
            PasswordHasher.Verify(password, PasswordHasher.Hash("not-a-user"));
            return (null, "Wrong manager name or password.");
        }
        if (user.LockedUntil is { } until && until > now)
            return (null, "Too many wrong passwords for this manager. Try again later.");

        if (!PasswordHasher.Verify(password, user.PasswordHash))
        {
            user.FailedLogins++;
            // Five wrong passwords in a row lock this manager for 15 minutes. The counter starts
            // again from zero after the lock.
            if (user.FailedLogins >= 5)
            {
                user.LockedUntil = now.AddMinutes(15);
                user.FailedLogins = 0;
            }
            await db.SaveChangesAsync(ct);
            return (null, "Wrong manager name or password.");
        }

        // The password is checked before the account's status and rights. A wrong password
        // therefore counts toward the lockout whatever the account may do.
        if (!user.IsActive ||
            !(await StaffAccess.PermissionsOfAsync(db, user, ct)).Contains("ApproveReturns"))
            return (null, user.DisplayName +
                " can't approve returns. Ask someone whose position may approve returns.");

        // The reset counter is saved by the caller's SaveChangesAsync when the return is recorded.
        user.FailedLogins = 0;
        return (user.Id, "");
    }

    /// Every return of a sale, oldest first.
    private static async Task<IResult> GetSaleReturnsAsync(
        Guid id, DaltanoDbContext db, CancellationToken ct)
    {
        var returns = await db.SaleReturns.AsNoTracking()
            .Where(r => r.SaleId == id)
            .OrderBy(r => r.CreatedAt)
            .Select(r => new
            {
                r.Id, r.Number, r.CreatedAt, r.Total, r.ReasonCode
            })
            .ToListAsync(ct);

        return Results.Ok(returns.Select(r => new ReturnSummaryResponse(
            r.Id, r.Number, r.CreatedAt, r.Total,
            ReturnReasons.NameOf(r.ReasonCode) ?? r.ReasonCode)));
    }

    private static async Task<IResult> GetReturnAsync(
        Guid id, DaltanoDbContext db, CancellationToken ct)
    {
        var response = await ToResponseAsync(db, id, ct);
        return response is null
            ? Results.NotFound(new { error = "Return not found." })
            : Results.Ok(response);
    }

    /// The return behind a printed credit note number.
    private static async Task<IResult> GetReturnByNumberAsync(
        long number, DaltanoDbContext db, CancellationToken ct)
    {
        var id = await db.SaleReturns.AsNoTracking()
            .Where(r => r.Number == number)
            .Select(r => (Guid?)r.Id)
            .FirstOrDefaultAsync(ct);

        // A number with no return also answers 404.
        var response = id is null ? null : await ToResponseAsync(db, id.Value, ct);
        return response is null
            ? Results.NotFound(new { error = $"There is no credit note number {number}." })
            : Results.Ok(response);
    }

    /// The return head with its lines and the legal status of its
    /// credit note.
    private static async Task<ReturnResponse?> ToResponseAsync(
        DaltanoDbContext db, Guid id, CancellationToken ct)
    {
        var ret = await db.SaleReturns.AsNoTracking()
            .Include(r => r.Sale).ThenInclude(s => s.Customer)
            .Include(r => r.Lines).AsSplitQuery()
            .FirstOrDefaultAsync(r => r.Id == id, ct);
        // An unknown id gives null, which both readers turn into 404.
        if (ret is null) return null;

        var refunds = await db.SalePayments.AsNoTracking()
            .Where(p => p.ReturnId == ret.Id)
            .OrderBy(p => p.Method)
            .Select(p => new RefundResponse(p.Method.ToString(), -p.Amount, p.Reference))
            .ToListAsync(ct);
        // Account credit has no payment row, so it is shown from OffAccount as its own refund
        // entry.
        if (ret.OffAccount > 0m)
            refunds.Add(new RefundResponse(Account, ret.OffAccount, null));

        // Names both people from one read: the clerk who took the goods
        // back and the manager who approved it, if any.
        var userIds = new[] { ret.UserId, ret.ApprovedByUserId }
            .Where(u => u is not null).Select(u => u!.Value).ToList();
        var names = await db.Users.AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.DisplayName, ct);
        string? NameOf(Guid? userId) => userId is { } u && names.TryGetValue(u, out var name) ? name : null;

        return new ReturnResponse(
            ret.Id, ret.Number, ret.SaleId, ret.Sale.Number, ret.Sale.CreatedAt,
            ret.CreatedAt, ret.ReasonCode,
            ReturnReasons.NameOf(ret.ReasonCode) ?? ret.ReasonCode, ret.Note, ret.Sale.Customer?.Name,
            ret.Total, ret.TaxTotal, ret.OffAccount,
            ret.Lines.OrderBy(l => l.Id).Select(l => new ReturnLineResponse(l.ProductId,
                l.Sku, l.ProductName, l.Quantity, l.UnitPrice, l.Discount, l.LineTotal,
                l.TaxName, l.TaxRate, l.TaxAmount, l.Restock)).ToList(),
            refunds,
            NameOf(ret.UserId), NameOf(ret.ApprovedByUserId),
            await FiscalEndpoints.ForReturnAsync(db, ret.Id, ct));
    }
}
