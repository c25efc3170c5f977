/*
 * Serves the till routes: admins list, rename, switch on or off and delete tills, and make pairing
 * codes, while a new till posts a code to /tills/pair to get its key. Pairing runs in order: an
 * admin makes a code with the certificate check after a dash, the till sends it back, the code is
 * redeemed, a free slot is checked, and a till row is saved with only the hash of a fresh key.
 * TillAccessMiddleware later hashes the key from the header, finds the till and stores it in the
 * request items that /tills/me reads.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Business;
using ZalveRex.Api.Data;
using ZalveRex.Api.Licensing;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Tills;

public static class TillEndpoints
{
    /// <summary>
    /// The key a paired till sends on each call; TillAccessMiddleware hashes it and looks for a
    /// till with that hash.
    /// </summary>
    public const string KeyHeader = "X-Till-Key";

    public static IEndpointRouteBuilder MapTillEndpoints(this IEndpointRouteBuilder app)
    {
        var admin = app.MapGroup("/tills").RequireAuthorization("Admin");

        admin.MapGet("/", GetTillsAsync);
        admin.MapPost("/pairing", CreatePairingCodeAsync);
        admin.MapPut("/{id:guid}", SaveTillAsync);
        admin.MapDelete("/{id:guid}", RemoveTillAsync);

        // A till has no key before it is paired, so pairing is open to anyone. It shares the login
        // rate limit, and a wrong code is a 400, not a 429.
        app.MapPost("/tills/pair", PairAsync).AllowAnonymous().RequireRateLimiting("login");

        // Which till this computer is, if any. No key in it, so nothing here has to be secret.
        app.MapGet("/tills/me", (HttpContext http) =>
        {
            // The middleware sets this item only on the till port, for an active till with a known
            // key, so on any other port this returns 404.
            if (http.Items[TillAccessMiddleware.ItemKey] is not Till till)
            {
                return Results.NotFound(new { message = "This computer is not a till." });
            }
            return Results.Ok(new { till.Id, till.Name });
        }).AllowAnonymous();

        return app;
    }

    private static async Task<IResult> GetTillsAsync(
        DaltanoDbContext db, LicenceService licences, TillListener listener, CancellationToken ct)
    {
        var (maxTills, allowedIds) = await TillLimits.AllowedAsync(db, licences, ct);
        var tills = await db.Tills.AsNoTracking()
            .OrderBy(t => t.PairedAt)
            .ToListAsync(ct);

        // maxTills from AllowedAsync is at least 1, so the slot count for other tills is plan
        // minus one: a plan of 3 gives 2. A till is flagged over the limit when it is on but not
        // among the earliest paired allowed ids.
        return Results.Ok(new TillsResponse(
            listener.Port,
            LocalAddresses(),
            maxTills,
            Math.Max(0, maxTills - 1),
            tills.Select(t => new TillResponse(
                t.Id, t.Name, t.MachineName, t.IsActive, t.PairedAt, t.LastSeenAt,
                t.IsActive && !allowedIds.Contains(t.Id))).ToList(),
            Environment.MachineName));
    }

    private static async Task<IResult> CreatePairingCodeAsync(
        DaltanoDbContext db, LicenceService licences, TillListener listener, PairingCodes codes, CancellationToken ct)
    {
        // Port 0 means the till listener is not running, the same test the middleware uses to let
        // everything through.
        if (listener.Port == 0)
        {
            return Results.Conflict(new { message = "Tills are switched off on this computer (Tills:Enabled)." });
        }

        // The slot is checked before a code is made, with no till excluded from the count.
        var full = await TillLimits.NoFreeSlotAsync(db, licences, null, ct);
        if (full is not null)
        {
            return full;
        }

        var (code, expiresAt) = codes.Create();
        return Results.Ok(new PairingCodeResponse(
            code + "-" + listener.CertificateCheck,
            expiresAt,
            listener.Port,
            LocalAddresses(),
            Environment.MachineName));
    }

    private static async Task<IResult> PairAsync(
        PairTillRequest request, DaltanoDbContext db, LicenceService licences, PairingCodes codes, CancellationToken ct)
    {
        // A blank name falls back to the trimmed machine name, or "Till" when none is sent; a long
        // name is cut to the limit here rather than refused.
        var name = (request.Name ?? "").Trim();
        if (name.Length == 0)
        {
            name = request.MachineName?.Trim() ?? "Till";
        }
        if (name.Length > Till.NameMaxLength)
        {
            name = name[..Till.NameMaxLength];
        }

        // Redeem removes the code, so a code used here is gone even if the slot check below then
        // refuses the till.
        if (!codes.Redeem(request.Code))
        {
            return Results.BadRequest(new
            {
                message = "This pairing code is wrong or has expired. Make a new one on the main computer (Settings > Tills).",
            });
        }

        // Checked again because other tills may have been paired or switched on since the code was
        // made.
        var full = await TillLimits.NoFreeSlotAsync(db, licences, null, ct);
        if (full is not null)
        {
            return full;
        }

        // The plain key goes out once in the response; only its hash is stored, and that is what
        // the middleware compares.
        var (key, keyHash) = PasswordHasher.NewToken();
        var machineName = request.MachineName?.Trim();
        var till = new Till
        {
            Id = Guid.CreateVersion7(),
            Name = name,
            MachineName = string.IsNullOrEmpty(machineName)
                ? null
                : machineName[..Math.Min(machineName.Length, 100)],
            KeyHash = keyHash,
            IsActive = true,
            PairedAt = DateTimeOffset.UtcNow,
        };
        db.Tills.Add(till);
        await db.SaveChangesAsync(ct);

        // Business settings may be missing, in which case the business name is sent as null.
        var business = await BusinessSettings.GetAsync(db, ct);
        return Results.Ok(new PairTillResponse(till.Id, key, till.Name, business?.BusinessName, Environment.MachineName));
    }

    private static async Task<IResult> SaveTillAsync(
        Guid id, SaveTillRequest request, DaltanoDbContext db, LicenceService licences, CancellationToken ct)
    {
        var till = await db.Tills.FirstOrDefaultAsync(t => t.Id == id, ct);
        if (till is null)
        {
            return Results.NotFound(new { message = "Till not found." });
        }

        if (request.Name is not null)
        {
            var name = request.Name.Trim();
            // Unlike pairing, a blank or over-long name is refused here instead of being cut.
            if (name.Length == 0 || name.Length > Till.NameMaxLength)
            {
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["name"] = ["Give the till a name (up to 100 characters)."],
                });
            }
            till.Name = name;
        }

        // Switching a till back on takes a slot, so there has to be one free.
        if (request.IsActive == true && !till.IsActive)
        {
            // This till is left out of the count; with a plan of 3 and one other till on, 1 + 2 <=
            // 3, so it may switch back on.
            var full = await TillLimits.NoFreeSlotAsync(db, licences, till.Id, ct);
            if (full is not null)
            {
                return full;
            }
        }

        // Switching off needs no slot check and is applied whatever the plan.
        if (request.IsActive is bool isActive)
        {
            till.IsActive = isActive;
        }

        await db.SaveChangesAsync(ct);
        return Results.NoContent();
    }

    private static async Task<IResult> RemoveTillAsync(Guid id, DaltanoDbContext db, CancellationToken ct)
    {
        // Deletes in the database without loading the row; an unknown id still gets 204. The
        // till's key then matches nothing, so the middleware answers till_not_paired.
        await db.Tills.Where(t => t.Id == id).ExecuteDeleteAsync(ct);
        return Results.NoContent();
    }

    // The IPv4 addresses this computer can be reached on from the shop's network.
    public static IReadOnlyList<string> LocalAddresses()
    {
        try
        {
            // Keeps interfaces that are up and not loopback or tunnels, then IPv4 addresses that
            // are not loopback or 169.254 link-local, with duplicates across interfaces dropped.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork &&
                            !IPAddress.IsLoopback(a) &&
                            !a.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                .Select(a => a.ToString())
                .Distinct()
                .ToList();
        }
        catch (NetworkInformationException)
        {
            // If the interfaces cannot be read, the list is empty rather than the request failing.
            return Array.Empty<string>();
        }
    }
}
