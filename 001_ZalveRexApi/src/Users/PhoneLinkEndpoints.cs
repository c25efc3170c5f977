using System.Security.Claims;
using ZalveRex.Api.Business;
using ZalveRex.Api.Data;
using ZalveRex.Api.Licensing;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;

namespace ZalveRex.Api.Users;

public static class PhoneLinkEndpoints
{
    public static IEndpointRouteBuilder MapPhoneLinkEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route in this group needs the "Admin" policy; only the device sign-in below is
        // mapped outside it.
        var phones = app.MapGroup("/phone-link").RequireAuthorization("Admin");

        phones.MapGet("/", GetStatusAsync);
        phones.MapPut("/address", SaveAddressAsync);
        phones.MapPost("/", CreateLinkAsync);
        phones.MapPost("/staff/{userId:guid}", CreateStaffLinkAsync);
        phones.MapDelete("/phones/{id:guid}", RemovePhoneAsync);

        // A phone holding a ticket knows no PIN, so this one step stays anonymous.
        app.MapPost("/auth/device", DeviceSignInAsync).AllowAnonymous().RequireRateLimiting("login");

        return app;
    }

    private static async Task<IResult> GetStatusAsync(DaltanoDbContext db, CancellationToken ct)
    {
        // A missing settings row gives a null address here rather than an error.
        var address = await db.BusinessSettings.AsNoTracking()
            .Where(s => s.Id == 1).Select(s => s.PhoneAddress).FirstOrDefaultAsync(ct);

        // Expired sessions are left out, and the newest phone comes first.
        var phones = await db.UserSessions.AsNoTracking()
            .Where(s => s.DeviceName != null && s.ExpiresAt > DateTimeOffset.UtcNow)
            .OrderByDescending(s => s.CreatedAt)
            .Select(s => new LinkedPhoneResponse(s.Id, s.DeviceName, s.User.DisplayName, s.CreatedAt, s.ExpiresAt))
            .ToListAsync(ct);

        return Results.Ok(new PhoneLinkStatusResponse(address, phones));
    }

    private static async Task<IResult> SaveAddressAsync(SavePhoneAddressRequest request, DaltanoDbContext db, CancellationToken ct)
    {
        var address = (request.PhoneAddress ?? "").Trim().TrimEnd('/');
        if (address.Length > 0 &&
            (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || address.Length > 300))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["phoneAddress"] = ["Enter a secure address that starts with https://, e.g. https://myshop.example."]
            });
        }

        // This query is tracked, unlike the reads elsewhere, because the row is changed and saved
        // below.
        var settings = await db.BusinessSettings.FirstOrDefaultAsync(s => s.Id == 1, ct);
        if (settings is null) return Results.Conflict(new { message = "Business setup has not been completed." });

        settings.PhoneAddress = address.Length == 0 ? null : address;
        await db.SaveChangesAsync(ct);
        return Results.Ok(new { phoneAddress = settings.PhoneAddress });
    }

    private static async Task<IResult> CreateLinkAsync(
        HttpContext http, DaltanoDbContext db, LicenceService licences, PhoneLinkTickets tickets, CancellationToken ct)
    {
        var settings = await db.BusinessSettings.AsNoTracking()
            .Where(s => s.Id == 1).Select(s => new { s.PhoneAddress }).FirstOrDefaultAsync(ct);
        if (string.IsNullOrEmpty(settings?.PhoneAddress))
            return Results.Conflict(new { message = "First enter and save the address the phone uses to reach this computer." });

        // When no code comes back, the failure text is passed to the caller as a 502.
        var (code, failure) = await licences.CreateLinkCodeAsync(settings.PhoneAddress, ct);
        if (code is null)
            return Results.Json(new { message = failure }, statusCode: StatusCodes.Status502BadGateway);

        // The ticket belongs to the signed-in admin and expires with the link code. Only its hash
        // stays in memory, and the plain value leaves in the link.
        var ticket = tickets.Create(CurrentUser.Id(http)!.Value, code.ExpiresAt);
        var link = $"daltano://link?c={code.Code}&t={ticket}&a={Uri.EscapeDataString(settings.PhoneAddress)}";

        return Results.Ok(new PhoneLinkResponse(link, code.Code, code.ExpiresAt, settings.PhoneAddress));
    }

    /// <summary>
    /// Hands a staff member a link for their own phone. Only a fresh ticket travels with it,
    /// and a ticket is single-use and named, so nobody but the person it was made for can take it.
    /// </summary>
    private static async Task<IResult> CreateStaffLinkAsync(
        Guid userId, DaltanoDbContext db, PhoneLinkTickets tickets, CancellationToken ct)
    {
        var settings = await db.BusinessSettings.AsNoTracking()
            .Where(s => s.Id == 1).Select(s => new { s.BusinessType, s.PhoneAddress }).FirstOrDefaultAsync(ct);

        // A missing settings row also fails this check, so the PhoneAddress read below only runs
        // when a row exists.
        if (settings?.BusinessType != BusinessType.BarRestaurant)
            return Results.Conflict(new { message = "Staff phones are for bars and restaurants." });
        if (string.IsNullOrEmpty(settings.PhoneAddress))
            return Results.Conflict(new { message = "First set up the address phones use to reach this computer (Settings → Owner's phone)." });

        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user is null || !user.IsActive)
            return Results.NotFound(new { message = "That user isn't active." });
        // Administrators link through Settings → Owner's phone, never with a staff ticket.
        if (user.Role == UserRole.Admin)
            return Results.Conflict(new { message = "Administrators link their phone under Settings → Owner's phone." });

        // A staff ticket lives ten minutes, since no link code sets its expiry.
        var expiresAt = DateTimeOffset.UtcNow.AddMinutes(10);
        var ticket = tickets.Create(user.Id, expiresAt, staff: true);
        var link = $"daltano://staff?t={ticket}&a={Uri.EscapeDataString(settings.PhoneAddress)}";

        // No code travels with a staff link.
        return Results.Ok(new PhoneLinkResponse(link, "", expiresAt, settings.PhoneAddress!));
    }

    /// <summary>
    /// The DeviceName filter means an ordinary login session's id deletes nothing. The reply is 204
    /// whether or not a row went.
    /// </summary>
    private static async Task<IResult> RemovePhoneAsync(Guid id, DaltanoDbContext db, CancellationToken ct)
    {
        // Ending a phone's login just deletes the session it's signed in with.
        await db.UserSessions.Where(s => s.Id == id && s.DeviceName != null).ExecuteDeleteAsync(ct);
        return Results.NoContent();
    }

    private static async Task<IResult> DeviceSignInAsync(
        DeviceSignInRequest request, DaltanoDbContext db, PhoneLinkTickets tickets, CancellationToken ct)
    {
        // Redeem removes the ticket before any check below, so a refused or repeated scan can't
        // use it again.
        var redeemed = tickets.Redeem(request.Ticket);
        // When the ticket is unknown, user stays null and the check below short-circuits before
        // redeemed!.Value is read. The role test works like this: an admin with an owner ticket
        // gives true == false, which lets the admin in. An admin with a staff ticket, or a staff
        // user with an owner ticket, gives equal sides and is refused.
        var user = redeemed is { } pair ? await db.Users.FirstOrDefaultAsync(u => u.Id == pair.UserId, ct) : null;

        // Only an active user holding a live single-use ticket of the right kind gets a phone
        // session: an owner's ticket for an administrator, a staff ticket for anyone else.
        if (user is not { IsActive: true } || (user.Role == UserRole.Admin) == redeemed!.Value.StaffLink)
            return Results.Json(new { message = "This QR code has expired or was already used. Show a new one on the shop's computer." }, statusCode: StatusCodes.Status401Unauthorized);

        // The plain token goes to the phone once, and only its hash is saved on the session.
        var (token, hash) = PasswordHasher.NewToken();
        var now = DateTimeOffset.UtcNow;
        // An empty name becomes "Phone", and longer names are cut to 100 characters.
        var name = (request.DeviceName ?? "").Trim();
        var session = new UserSession
        {
            Id = Guid.CreateVersion7(),
            UserId = user.Id,
            TokenHash = hash,
            DeviceName = name.Length == 0 ? "Phone" : name[..Math.Min(name.Length, 100)],
            CreatedAt = now,
            ExpiresAt = now + TokenAuthenticationHandler.DeviceSessionLifetime
        };
        db.UserSessions.Add(session);
        user.LastLoginAt = now;
        // The new session and LastLoginAt are saved in one call.
        await db.SaveChangesAsync(ct);

        return Results.Ok(new LoginResponse(token, session.ExpiresAt, await UserRules.ToResponseAsync(db, user, ct)));
    }
}
