using System;
using System.Text.RegularExpressions;

namespace ZalveRex.Api.Users;

public sealed partial class StaffAccessMiddleware
{
    private readonly RequestDelegate next;
    public StaffAccessMiddleware(RequestDelegate next) => this.next = next;

    // Routes every signed-in account may use: who the device is signed in as,
    // setup, health and version, the licence, the shops, the business settings
    // and logo, and its own till.
    [GeneratedRegex(@"^/(auth/(status|me)|setup(/.*)?|health|version|licence(/.*)?|shops/?|settings/(business|logo)|tills/me)/?$", RegexOptions.IgnoreCase)]
    private static partial Regex CommonRead();
    [GeneratedRegex(@"^/auth/(logout|change-password)/?$", RegexOptions.IgnoreCase)] private static partial Regex CommonWrite();

    // Waiter-only, read: the catalogue, the bar's screens, the QR order list,
    // the staff pages and a single sale.
    [GeneratedRegex(@"^/(products(/.*)?|categories(/.*)?|tax-categories(/.*)?|bar/(tables|tabs|happy-hours|stations|floor|kitchen)(/.*)?|bar/qr/orders|staff(/.*)?|sales/[0-9a-fA-F-]{36})/?$", RegexOptions.IgnoreCase)]
    private static partial Regex WaiterRead();
    [GeneratedRegex(@"^/(bar/tabs(/[0-9a-fA-F-]{36}(/(close|rounds|waiter|lines/[0-9a-fA-F-]{36}/split))?)?|bar/qr/orders/[0-9a-fA-F-]{36}/(accept|status|food)|bar/kitchen/[0-9a-fA-F-]{36}/picked-up|sales|staff/(handovers(/[0-9a-fA-F-]{36}/(confirm|query|cancel))?|tips))/?$", RegexOptions.IgnoreCase)]
    private static partial Regex WaiterWrite();

    // Worker-only, read: the shop's pictures (the POS needs them for its image
    // cards, and they're all the product data a worker should have — the
    // catalogue itself isn't theirs to read) and the floor area of their role.
    [GeneratedRegex(@"^/(products/[0-9a-fA-F-]{36}/image(/thumbnail)?|floor/(products|reports(/summary|/[0-9a-fA-F-]{36}/photo)?))/?$", RegexOptions.IgnoreCase)]
    private static partial Regex WorkerRead();
    // Worker-only, write: the reports they open by hand.
    [GeneratedRegex(@"^/floor/(reports|counts)/?$", RegexOptions.IgnoreCase)]
    private static partial Regex WorkerWrite();

    // DJ-only area (read and write): their QR board, the tips they're owed and
    // their shift.
    [GeneratedRegex(@"^/(bar/qr/dj(/.*)?|staff/(tips/owed|shift))/?$", RegexOptions.IgnoreCase)]
    private static partial Regex DjArea();
    // Performer-only area (read and write): their QR board, marking a DJ request
    // received or not, the tips they're owed and their shift.
    [GeneratedRegex(@"^/(bar/qr/performer(/.*)?|bar/qr/dj/[0-9a-fA-F-]{36}/(received|not-received)|staff/(tips/owed|shift))/?$", RegexOptions.IgnoreCase)]
    private static partial Regex PerformerArea();
    // A waiter may read the DJ board and mark a request collected.
    [GeneratedRegex(@"^/bar/qr/dj/?$", RegexOptions.IgnoreCase)]
    private static partial Regex DjCollectRead();
    [GeneratedRegex(@"^/bar/qr/dj/[0-9a-fA-F-]{36}/collected/?$", RegexOptions.IgnoreCase)]
    private static partial Regex DjCollect();

    // The till's own area: sales, quotations, returns, bar tabs, job cards and a
    // customer's payments. An account with back-office rights but no Sell may
    // use everything except this.
    [GeneratedRegex(@"^/(sales|quotations|returns|bar/tabs|job-cards)(/.*)?$|^/customers/[0-9a-fA-F-]{36}/payments/?$", RegexOptions.IgnoreCase)]
    private static partial Regex TillArea();

    /// <summary>
    /// Only accounts that are signed in, not Admin and without Sell are filtered here; everyone
    /// else passes straight to the next step. Each rule below widens access, so a path matching
    /// none of them is refused.
    /// </summary>
    public async Task InvokeAsync(HttpContext http)
    {
        // Every signed-in request marks its user as present.
        if (CurrentUser.Id(http) is { } heard) Bar.StaffPresence.Mark(heard);
        // CurrentUser.Has already returns true for an Admin, so the IsAdmin test only makes the
        // exemption explicit.
        if (http.User.Identity?.IsAuthenticated == true && !CurrentUser.IsAdmin(http) && !CurrentUser.Has(http, "Sell"))
        {
            var path = http.Request.Path.Value ?? "/";
            var method = http.Request.Method;
            // HEAD counts as a read, so it reaches the same routes as GET. Every other method,
            // DELETE and PATCH included, goes through the write rules.
            var isRead = HttpMethods.IsGet(method) || HttpMethods.IsHead(method);
            var isPostOrPut = HttpMethods.IsPost(method) || HttpMethods.IsPut(method);
            var waiter = CurrentUser.Has(http, "StaffAppOrders");
            var worker = CurrentUser.Has(http, "FloorTasks");
            var dj = CurrentUser.Has(http, "DjBooth");
            var performer = CurrentUser.Has(http, "Performer");
            // Someone holding any back-office right at all (an accountant).
            var accountant = Permissions.BackOffice.Any(p => CurrentUser.Has(http, p));
            // An account holding several roles gets the union of their routes. The accountant rule
            // covers any path at all outside the till area, for reads and writes alike.
            var allowed = isRead
                ? (CommonRead().IsMatch(path)
                   || waiter && (WaiterRead().IsMatch(path) || DjCollectRead().IsMatch(path))
                   || dj && DjArea().IsMatch(path)
                   || performer && PerformerArea().IsMatch(path)
                   || worker && WorkerRead().IsMatch(path)
                   || accountant && !TillArea().IsMatch(path))
                // Role writes go through POST or PUT only (workers: POST only).
                : (CommonWrite().IsMatch(path)
                   || waiter && isPostOrPut && (WaiterWrite().IsMatch(path) || DjCollect().IsMatch(path))
                   || dj && isPostOrPut && DjArea().IsMatch(path)
                   || performer && isPostOrPut && PerformerArea().IsMatch(path)
                   || worker && HttpMethods.IsPost(method) && WorkerWrite().IsMatch(path)
                   || accountant && !TillArea().IsMatch(path));
            if (!allowed)
            {
                http.Response.StatusCode = 403;
                // The message follows the first role that matches, in the order DJ, waiter,
                // worker. An account that is both a DJ and a waiter sees the DJ message.
                var message = dj
                    ? "The DJ booth can't do this. Ask the bartender or the owner."
                    : waiter
                        ? "Waiters can't do this. Ask the bartender or the owner."
                        : worker
                            ? "Workers can't do this. Ask the manager."
                            : "Your position doesn't allow this. Ask the manager or the owner.";
                await http.Response.WriteAsJsonAsync(new { error = message });
                return;
            }
        }

        // Refused requests never reach this call, because the response has already been written.
        await next(http);
    }
}
