/*
 * Accepts a guest's QR order for a staff member. It checks the caller may take the order, marks it
 * Accepted through StatusAsync, and then puts its lines as a round on the guest's open tab or on a
 * newly opened one. Once the order is marked, every failure path, including cancellation, sets it
 * back to Pending so that other staff can pick it up again. Success records who took it in
 * QrOrderStaff and finishes with a second Accepted status that carries the tab number and where
 * the round went.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ZalveRex.Api.Data;
using ZalveRex.Api.Users;
using ZalveRex.Licensing;

namespace ZalveRex.Api.Bar;

/// <summary>The staff side of ordering from the table.</summary>
public sealed partial class QrOrdering
{
    /// <summary>
    /// Returns Conflict, 403 or BadRequest before anything changes. After the status change it
    /// returns the StatusAsync error, Ok with the updated order and round, or the failure that put
    /// the order back to Pending.
    /// </summary>
    public async Task<IResult> AcceptAsync(Guid id, QrAcceptRequest request, HttpContext http, DaltanoDbContext db, BarPricing pricing, CancellationToken ct)
    {
        var me = CurrentUser.Id(http);
        var isWaiter = CurrentUser.IsWaiter(http);
        // This check covers only a waiter taking the order for themselves. A non-null result from
        // WaiterMayTakeAsync is the message sent back with the Conflict.
        if (isWaiter && request.ForUserId is null && me is { } myId
            && await ServingPoints.WaiterMayTakeAsync(db, myId, ct) is { } busy)
            return Results.Conflict(new { error = busy });

        // A bartender serves where they're standing; with more than one active point they must pick it first.
        Guid? servingPoint = null;
        if (!isWaiter && me is { } staffId)
        {
            servingPoint = await ServingPoints.MyPointAsync(db, staffId, ct);
            // With zero or one active points, a bartender without a point goes on with
            // servingPoint left null.
            if (servingPoint is null && await db.ServingPoints.CountAsync(p => p.IsActive, ct) > 1)
                return Results.Conflict(new
                {
                    error = "Choose your serving point first (where you're working tonight).",
                    servingPointRequired = true,
                });
        }

        // An order may be given to a chosen waiter; only a bartender can do that.
        User? forWaiter = null;
        if (request.ForUserId is { } forId)
        {
            if (CurrentUser.IsWaiter(http)) return Results.Json(new { error = "Ask the bartender to give orders to other waiters." }, statusCode: 403);
            forWaiter = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == forId && u.IsActive, ct);
            if (forWaiter is null) return Results.BadRequest(new { error = "Choose an active waiter." });
            // The status is recorded under the chosen waiter's display name rather than the
            // caller's.
            request = request with { By = forWaiter.DisplayName };
        }

        // The order is claimed before any tab work. When StatusAsync yields no order, its error is
        // returned unchanged.
        var taken = await StatusAsync(id, new("Accepted", request.From ?? "Pending", null, null, request.By, null, null, null), ct);
        if (taken.Value is not { } order) return taken.Error;

        IResult? failed = null;
        try
        {
            // Join the order to a tab the customer already has rather than opening a second one.
            var (tabId, mismatch) = await FindCustomerTabAsync(db, http, order, ct);
            if (mismatch is not null)
            {
                // Sets the order back from Accepted to Pending so that it can be declined or taken
                // again.
                await StatusAsync(id, new("Pending", "Accepted", null, null, null, null, null, null), ct);
                return Results.Conflict(new { error = mismatch });
            }

            if (tabId is null)
            {
                // If the result is not a Created tab, tabId stays null. Every later step is then
                // skipped, and the order is set back to Pending at the end.
                var opened = await BarEndpoints.OpenTabAsync(new OpenTabRequest(order.PosTableId, order.CustomerName, $"QR order {order.Number}"),
                    http, db, ct);
                if (opened is Created<TabResponse> { Value: { } tab })
                {
                    tabId = tab.Id;
                    if (order.Customer is { } customer)
                        await db.BarTabs.Where(t => t.Id == tab.Id).ExecuteUpdateAsync(u => u.SetProperty(t => t.QrCustomer, customer), ct);
                }
                else failed = opened;
            }

            // The regular's code chosen — keep it on the tab unless the tab already has one.
            if (tabId is { } coded && order.RegularCode is { } regular)
            {
                // The filter on a null RegularCode keeps any code the tab already had. The push is
                // sent in either case.
                await db.BarTabs.Where(t => t.Id == coded && t.RegularCode == null)
                    .ExecuteUpdateAsync(u => u.SetProperty(t => t.RegularCode, regular), ct);
                http.RequestServices.GetRequiredService<RegularsPush>().Changed(regular);
            }

            if (tabId is { } useTab)
            {
                // The order-level text, "For" plus the customer name and the order note, goes only
                // onto the first line (index 0). The other lines keep just their own notes.
                var forWhom = Join(order.CustomerName is null ? null : $"For {order.CustomerName}", order.Note);
                var lines = order.Lines.Select((l, i) => new RoundLineRequest(l.ProductId, l.Quantity, Join(l.Note, i == 0 ? forWhom : null), null, null)).ToList();
                var added = await BarEndpoints.AddRoundAsync(useTab, new AddRoundRequest(lines), http, db, pricing, ct);
                if (added is Ok<RoundResponse> { Value: { } round })
                {
                    // Giveaway lines are free and not happy hour, and say what they were given for.
                    if (order.Giveaway is { } gift)
                    {
                        var ids = round.Lines.Select(l => l.Id).ToList();
                        // The result reads, for example, "Giveaway: reason; for customer name".
                        // The "; for" part is left out when there is no customer name.
                        var note = Cut($"Giveaway: {gift}{(order.CustomerName is null ? "" : $"; for {order.CustomerName}")}");
                        await db.BarTabLines.Where(l => ids.Contains(l.Id)).ExecuteUpdateAsync(u =>
                            u.SetProperty(l => l.UnitPrice, 0m)
                             .SetProperty(l => l.IsHappyHour, false)
                             .SetProperty(l => l.Note, note), ct);
                    }
                    // The chosen waiter works the table.
                    if (forWaiter != null) await db.BarTabs.Where(t => t.Id == useTab)
                        .ExecuteUpdateAsync(u => u.SetProperty(t => t.OpenedByUserId, forWaiter.Id), ct);

                    if (!await db.QrOrderStaff.AnyAsync(o => o.OrderId == id, ct)) // a laptop and its page accepting it at once
                    {
                        // WaiterUserId is the chosen waiter or else the caller. GivenByUserId is
                        // set only when a bartender hands the order to another waiter.
                        db.QrOrderStaff.Add(new QrOrderStaff
                        {
                            OrderId = id, Number = order.Number, TabId = useTab, Round = round.Round,
                            WaiterUserId = forWaiter?.Id ?? me, GivenByUserId = forWaiter is null ? null : me,
                            BartenderUserId = isWaiter ? null : me, ServingPointId = isWaiter ? null : servingPoint,
                            TakenAt = DateTimeOffset.UtcNow,
                        });
                        await db.SaveChangesAsync(ct);
                    }

                    // With one kitchen line and a kitchen order number, sentToKitchen is true and
                    // serverSide is false. A round with only bar lines, or kitchen lines without a
                    // number, makes the sixth value true.
                    var sentToKitchen = round.KitchenOrderNumber is not null && round.Lines.Any(l => l.Station == "Kitchen");
                    var serverSide = round.Lines.Any(l => l.Station != "Kitchen");
                    var accepted = await StatusAsync(id, new("Accepted", null, null, round.Tab.Number, request.By,
                        serverSide || !sentToKitchen, sentToKitchen, round.KitchenOrderNumber), ct);
                    // If the second status call yields no order, the first one is returned with
                    // the round's tab number filled in.
                    return Results.Ok(new QrAcceptResponse(accepted.Value ?? order with { TabNumber = round.Tab.Number }, round));
                }
                failed = added;
            }
        }
        catch (OperationCanceledException)
        {
            // CancellationToken.None lets the rollback run even though the request was cancelled,
            // and the exception is then rethrown.
            await StatusAsync(id, new("Pending", "Accepted", null, null, null, null, null, null), CancellationToken.None);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Adding QR order {Number} to its tab failed", order.Number);
            // The logged exception is kept out of the response. The caller gets a generic problem
            // instead.
            failed = Results.Problem("The order couldn't be added to the tab. It is waiting again; try once more.");
        }
        await StatusAsync(id, new("Pending", "Accepted", null, null, null, null, null, null), ct); // hand it back rather than leave it taken by nobody
        // Every path that reaches here has set failed: a tab that did not open, a round that was
        // not added, or a caught exception.
        return failed!;
    }
    /// <summary>
    /// The open tab this guest's phone already has. A tab at another place than the order's is a
    /// mismatch: the order is not put on it, and no second tab is opened.
    /// </summary>
    private static async Task<(Guid? TabId, string? Mismatch)> FindCustomerTabAsync(DaltanoDbContext db, HttpContext http, QrOrderOut order, CancellationToken ct)
    {
        // A guest with no customer has no tab to find, so a new one is opened.
        if (order.Customer is not { } customer) return (null, null);
        // When the phone has several open tabs, the most recently opened one is used.
        var tab = await db.BarTabs.AsNoTracking().Include(t => t.Table)
            .Where(t => t.QrCustomer == customer && t.Status == TabStatus.Open)
            .OrderByDescending(t => t.OpenedAt)
            .FirstOrDefaultAsync(ct);
        if (tab is null) return (null, null);
        // An order with no table takes the guest's tab wherever it is. A mismatch arises only when
        // both places are known and differ.
        if (order.PosTableId is { } place && tab.TableId != place)
            return (null, $"This phone already has {BarEndpoints.Title(tab.Number, tab.Table?.Name, tab.Name)} open (tab {tab.Number}). Move that tab here first, or decline the order.");
        return (tab.Id, null);
    }
}
