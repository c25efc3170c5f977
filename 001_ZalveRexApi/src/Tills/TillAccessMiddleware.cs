using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Licensing;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Tills;

// Guards every call that arrives on the till port. Calls on other ports pass straight through, as
// do /health, /version and pairing.
//
// A call on the till port has to carry the key of a till this computer paired with, and a till that
// is switched off is turned away. A till over the plan's number of tills can still read (GET and
// HEAD) but not change anything, such as making sales or payments.
public sealed class TillAccessMiddleware(RequestDelegate next, TillListener listener)
{
    public const string ItemKey = "daltano-till";

    public async Task InvokeAsync(HttpContext context, DaltanoDbContext db, LicenceService licences)
    {
        // A call not on the till port, or any call when tills are switched off, skips every check
        // below.
        if (listener.Port == 0 || context.Connection.LocalPort != listener.Port)
        {
            await next(context);
            return;
        }

        var path = context.Request.Path;
        if (path.StartsWithSegments("/health") || path.StartsWithSegments("/version") ||
            path.StartsWithSegments("/tills/pair"))
        {
            await next(context);
            return;
        }

        var key = context.Request.Headers[TillEndpoints.KeyHeader].ToString();
        // An empty key is never hashed or looked up, so a call without the header is treated as
        // not paired.
        var hash = key.Length == 0 ? "" : PasswordHasher.HashToken(key);
        var till = key.Length == 0
            ? null
            : await db.Tills.FirstOrDefaultAsync(t => t.KeyHash == hash, context.RequestAborted);

        if (till is null || !till.IsActive)
        {
            await Refuse(context,
                till is null
                    ? "This till is not paired with the main computer. Pair it again: on the main computer open " +
                      "Settings > Tills > Pair a till."
                    : "This till has been switched off on the main computer (Settings > Tills).",
                till is null ? "till_not_paired" : "till_switched_off");
            return;
        }

        // Reading stays fine over the limit; anything else needs the till to be one of those the plan
        // allows: the tills paired first, up to the plan's number.
        var isRead = HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method);
        if (!isRead)
        {
            // The allowed list is worked out again on each change-making call, so switching a till
            // off or changing the plan takes effect straight away.
            var (_, allowedIds) = await TillLimits.AllowedAsync(db, licences, context.RequestAborted);
            if (!allowedIds.Contains(till.Id))
            {
                await Refuse(context,
                    "This till is over the number of tills in the plan, so it can only look things up. " +
                    "On the main computer, Settings > Tills, choose which tills to use, or contact Daltano to " +
                    "add tills.",
                    "till_over_limit");
                return;
            }
        }

        var now = DateTimeOffset.UtcNow;
        // LastSeenAt is written at most once every five minutes, so reads do not write to the
        // database on every call.
        if (till.LastSeenAt is null || now - till.LastSeenAt > TimeSpan.FromMinutes(5))
        {
            till.LastSeenAt = now;
            await db.SaveChangesAsync(context.RequestAborted);
        }

        // The till is handed on here for handlers such as /tills/me.
        context.Items[ItemKey] = till;
        await next(context);
    }

    private static Task Refuse(HttpContext context, string message, string code)
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return context.Response.WriteAsJsonAsync(new { message, code }, context.RequestAborted);
    }
}
