/*
 * Lets the owner manage phones that sell from the shop floor, and lets those phones pair, fetch
 * their rules, sign people in and then use a few data routes. An admin creates a pairing code; the
 * phone trades it in PairAsync for a random key, of which only the hash is stored. Every later
 * phone request sends that key in KeyHeader, and PhoneOfAsync finds the phone by hashing it.
 * SignInAsync records a SalesPhoneUser link, and AuthenticateAsync accepts a request carrying
 * UserHeader only when that link exists. Settings live in the single BusinessSettings row with Id
 * 1, with the selling hours stored as minutes after midnight.
 */
using System.Security.Claims;
using ZalveRex.Api.Business;
using ZalveRex.Api.Data;
using ZalveRex.Api.Sales;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Tills;
using ZalveRex.Api.Users;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;

namespace ZalveRex.Api.Sales;

/// Phone sales, and the table the owner looks at.
public static class PhoneSales
{
    /// <summary>The header a paired phone proves itself with; its PasswordHasher.HashToken is the stored key.</summary>
    public const string KeyHeader = "X-Phone-Key";

    /// <summary>On a person's request, the sale's phone user id.</summary>
    public const string UserHeader = "X-Phone-User";

    /// <summary>The claim a person's token into this must carry.</summary>
    public const string PhoneClaim = "daltano:sales-phone";

    /// <summary>
    /// The admin routes need the "Admin" policy. The three phone routes are anonymous, because the
    /// phone proves itself with the pairing code or its key header rather than a bearer token.
    /// </summary>
    public static IEndpointRouteBuilder MapPhoneSalesEndpoints(this IEndpointRouteBuilder app)
    {
        var admin = app.MapGroup("/phone-sales").RequireAuthorization("Admin");
        admin.MapGet("/", GetAsync);
        admin.MapPut("/settings", SaveSettingsAsync);
        admin.MapPost("/pairing", CreatePairingCodeAsync);
        admin.MapPut("/phones/{id:guid}", SavePhoneAsync);
        admin.MapDelete("/phones/{id:guid}", RemovePhoneAsync);
        admin.MapPost("/checked/{saleId:guid}", MarkCheckedAsync);

        // The phone's own door: a code in, a key out.
        app.MapPost("/phone-sales/pair", PairAsync).AllowAnonymous().RequireRateLimiting("login");
        // The current rules (asking for them refreshes the phone's last-seen).
        app.MapGet("/phone-sales/rules", GetRulesAsync).AllowAnonymous();
        // The phone user's sign-in on the phone.
        app.MapPost("/phone-sales/sign-in", SignInAsync).AllowAnonymous().RequireRateLimiting("login");
        return app;
    }

    /// <summary>
    /// Formats minutes after midnight as hours and minutes, e.g. 605 gives "10:05" and 1320 gives
    /// "22:00".
    /// </summary>
    private static string Clock(int minutes) => $"{minutes / 60:00}:{minutes % 60:00}";
    /// <summary>
    /// Turns a time text into minutes after midnight, e.g. "06:30" gives 390. Null or unparsable
    /// text gives null, which SaveSettingsAsync reports as a validation problem.
    /// </summary>
    private static int? ParseClock(string? text) => TimeOnly.TryParse(text, out var t) ? t.Hour * 60 + t.Minute : null;

    private static PhoneSalesSettingsDto ToDto(BusinessSettings s) => new(
        s.PhoneSalesEnabled, Clock(s.PhoneSalesFrom), Clock(s.PhoneSalesTo), s.PhoneSalesRadius, s.PhoneSalesPriceHours);

    /// <summary>
    /// Reads the one settings row with Id 1. FirstAsync throws if that row is missing.
    /// </summary>
    private static Task<BusinessSettings> SettingsAsync(DaltanoDbContext db, CancellationToken ct) =>
        db.BusinessSettings.AsNoTracking().FirstAsync(s => s.Id == 1, ct);

    /// Phone sales.
    private static async Task<IResult> GetAsync(DaltanoDbContext db, CancellationToken ct)
    {
        // Builds the owner's table. Phones are shown in pairing-number order, and a phone with no
        // shop, or whose shop is gone, shows as "Main shop".
        var settings = await SettingsAsync(db, ct);
        var shops = await db.Shops.AsNoTracking().ToDictionaryAsync(s => s.Id, s => s.Name, ct);
        var phones = (await db.SalesPhones.AsNoTracking().OrderBy(p => p.Number).ToListAsync(ct))
            .Select(p => new SalesPhoneResponse(p.Id, p.Number, p.Name, p.IsActive, p.PairedAt, p.LastSeenAt, p.ShopId is { } sid ? shops.GetValueOrDefault(sid, "Main shop") : "Main shop")).ToList();

        // The active tills, by name.
        var tills = await db.Tills.AsNoTracking().Where(t => t.IsActive).OrderBy(t => t.Name)
            .Select(t => new PhoneSalesTillResponse(t.Name, t.LastSeenAt)).ToListAsync(ct);

        // Today's phone sales by the server's clock.
        var startOfDay = new DateTimeOffset(DateTime.Today, TimeZoneInfo.Local.GetUtcOffset(DateTime.Today)).ToUniversalTime();
        // Groups every matching row under one key, so a single count and net total (total minus
        // returned) comes back. With no sales today the query yields null, and the response
        // reports 0 and 0.
        var counts = await db.Sales.AsNoTracking()
            .Where(s => (s.SalesPhoneId != default || s.ClientSaleId != default) && s.CreatedAt >= startOfDay)
            .GroupBy(_ => 1)
            .Select(g => new { Count = g.Count(), Total = g.Sum(s => s.Total - s.ReturnedTotal) })
            .FirstOrDefaultAsync(ct);

        // The sales a phone lodged that were flagged and not yet checked.
        var ids = await db.Sales.AsNoTracking().Where(s => s.PhoneFlags != null && !s.PhoneFlagsChecked)
            .OrderByDescending(s => s.CreatedAt).Take(50)
            .Select(s => new { s.Id, s.Number, s.PhoneReceipt, s.SalesPhoneId, s.UserId, s.CreatedAt, s.Total, s.PhoneFlags }).ToListAsync(ct);
        // Sales without a user are dropped here. Display names are then fetched in one query for
        // just the distinct users among the flagged sales.
        var userIds = ids.Select(s => s.UserId).OfType<Guid>().Distinct().ToList();
        var phoneNames = phones.ToDictionary(p => p.Id, p => p.Name);
        var users = await db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.DisplayName, ct);

        // A sale whose phone has since been removed shows "Phone", and a sale whose user is
        // missing shows a null name.
        var toCheck = ids.Select(s => new PhoneSaleToCheckResponse(s.Id, s.Number, s.PhoneReceipt,
            s.SalesPhoneId is { } pid ? phoneNames.GetValueOrDefault(pid, "Phone") : "Phone",
            s.UserId is { } u ? users.GetValueOrDefault(u) : null,
            s.CreatedAt, s.Total, s.PhoneFlags)).ToList();

        // Returns the settings, phones, tills, today's figures and at most 50 of the newest
        // unchecked flagged sales.
        return Results.Ok(new PhoneSalesResponse(ToDto(settings), phones, tills, counts?.Count ?? 0, counts?.Total ?? 0, toCheck));
    }

    /// The owner's phone-sales settings.
    private static async Task<IResult> SaveSettingsAsync(PhoneSalesSettingsDto request, DaltanoDbContext db, CancellationToken ct)
    {
        // Every failing field is collected first, so the owner sees all problems in one response
        // rather than one at a time.
        var problems = new Dictionary<string, string[]>();
        var from = ParseClock(request.From); var to = ParseClock(request.To);
        if (from is null) problems["from"] = ["Enter the time phones may start selling, e.g. 06:00."];
        if (to is null) problems["to"] = ["Enter the time phones stop selling, e.g. 22:00."];
        // Radius is in metres, e.g. 300 passes while 40 or 6000 is rejected.
        if (request.RadiusMetres is < 50 or > 5000) problems["radiusMetres"] = ["The area: 50 to 5000 metres around where the phone was paired."];
        if (request.PriceHours is < 1 or > 168) problems["priceHours"] = ["Prices may be 1 to 168 hours old (7 days)."];
        if (problems.Count > 0) return Results.ValidationProblem(problems);

        // This read is tracked, unlike SettingsAsync, so the changes below are saved by
        // SaveChangesAsync.
        var s = await db.BusinessSettings.FirstAsync(s => s.Id == 1, ct);
        s.PhoneSalesEnabled = request.Enabled;
        // A null time would already have returned with a validation problem above, so Value is set
        // here.
        s.PhoneSalesFrom = from!.Value;
        s.PhoneSalesTo = to!.Value;
        s.PhoneSalesRadius = request.RadiusMetres;
        s.PhoneSalesPriceHours = request.PriceHours;
        await db.SaveChangesAsync(ct);
        // Answers with the whole phone-sales table, so the owner app refreshes from the same
        // response.
        return await GetAsync(db, ct);
    }

    /// A code to enter on the new phone. Admin only.
    private static IResult CreatePairingCodeAsync(PhonePairingCodes codes)
    {
        // The code and its expiry come straight from PhonePairingCodes and are returned to the
        // admin as they are.
        var (code, expires) = codes.Create();
        return Results.Ok(new PhonePairingCodeResponse(code, expires));
    }

    /// A phone turns its entered code into its key. Anonymous: the code is the proof.
    private static async Task<IResult> PairAsync(PairPhoneRequest request, DaltanoDbContext db, PhonePairingCodes codes, CancellationToken ct)
    {
        // The location is checked before Redeem, so a request with no or out-of-range coordinates
        // returns without Redeem being called on the code. The stored coordinates become the
        // centre of the selling area.
        if (request.Latitude is not { } lat || request.Longitude is not { } lng || Math.Abs(lat) > 90 || Math.Abs(lng) > 180)
            return Results.BadRequest(new { Message = "The phone's location is needed: switch on Location and pair it inside the shop." });
        // The code is the only proof on this anonymous route. A wrong or expired code stops
        // pairing before anything is read or written.
        if (!codes.Redeem(request.Code))
            return Results.BadRequest(new { Message = "This pairing code is wrong or has expired. Make a new one in the owner app (Phone sales)." });

        // A shop id is kept only if that shop exists and is active. Otherwise the phone belongs to
        // no shop and shows as "Main shop".
        Guid? shopId = request.ShopId is { } sid && await db.Shops.AnyAsync(s => s.Id == sid && s.IsActive, ct) ? sid : null;
        var name = (request.Name ?? "").Trim();
        // The name is cut to the column's limit rather than rejected.
        if (name.Length > SalesPhone.NameMaxLength) name = name[..SalesPhone.NameMaxLength];
        var deviceId = (request.DeviceId ?? "").Trim();
        // An empty or too-long device id is blanked, so it is neither matched against existing
        // phones nor stored.
        if (deviceId.Length is 0 or > SalesPhone.DeviceIdMaxLength) deviceId = "";

        // The plain key is returned to the phone once. Only its hash is kept, and it replaces any
        // earlier hash, so a re-paired phone's old key stops matching in PhoneOfAsync.
        var (key, keyHash) = PasswordHasher.NewToken();

        // A device pairing again is the same phone (its name and its number stay); one we have
        // never seen gets the next number.
        var phone = deviceId.Length == 0 ? null
            : await db.SalesPhones.FirstOrDefaultAsync(p => p.DeviceId == deviceId, ct);
        if (phone is null)
        {
            // The next number is one above the highest, e.g. phones 1 to 3 give 4, and an empty
            // table gives 1.
            var number = (await db.SalesPhones.MaxAsync(p => (int?)p.Number, ct) ?? 0) + 1;
            phone = new SalesPhone { Id = Guid.CreateVersion7(), Number = number, Name = name.Length == 0 ? $"Phone {number}" : name,
                                     DeviceId = deviceId.Length == 0 ? null : deviceId };
            db.SalesPhones.Add(phone);
        }
        else if (name.Length > 0 && phone.Name == $"Phone {phone.Number}")
            phone.Name = name; // only over a name still the default one: the owner's own name stands
        // A re-paired phone takes the new key, location and shop and is switched back on, even if
        // the owner had paused it.
        phone.KeyHash = keyHash; phone.Latitude = lat; phone.Longitude = lng; phone.ShopId = shopId;
        phone.IsActive = true; phone.PairedAt = DateTimeOffset.UtcNow; phone.LastSeenAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);

        // The rules returned here are the same ones GetRulesAsync gives, so a new phone can start
        // selling without a second call.
        var rules = await RulesAsync(db, phone, ct);
        return Results.Ok(new PairPhoneResponse(phone.Id, key, phone.Number, phone.Name, phone.ShopId, rules));
    }

    /// Rename the phone, or pause it.
    private static async Task<IResult> SavePhoneAsync(Guid id, SavePhoneRequest request, DaltanoDbContext db, CancellationToken ct)
    {
        // Tracked read, so the changes below are saved.
        var phone = await db.SalesPhones.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (phone is null) return Results.NotFound(new { Message = "Phone not found." });
        if (request.Name is { } n)
        {
            n = n.Trim();
            // A name of only spaces trims to nothing and is refused. The 60-character cap matches
            // the column length set in Configure.
            if (n.Length is 0 or > 60)
                return Results.ValidationProblem(new Dictionary<string, string[]> { ["name"] = ["Give the phone a name (up to 60 characters)."] });
            phone.Name = n;
        }
        // A null IsActive leaves the phone's state as it is, so a rename alone does not pause or
        // resume it.
        if (request.IsActive is { } a) phone.IsActive = a;
        await db.SaveChangesAsync(ct);
        return await GetAsync(db, ct);
    }

    /// Take a phone off the list. Its key goes with it: that phone will not work until it is paired again.
    private static async Task<IResult> RemovePhoneAsync(Guid id, DaltanoDbContext db, CancellationToken ct)
    {
        // Both deletes run straight in the database, outside the change tracker. The sign-in links
        // go first, so none outlives its phone. An unknown id deletes nothing and still returns
        // the table.
        await db.SalesPhoneUsers.Where(u => u.PhoneId == id).ExecuteDeleteAsync(ct);
        await db.SalesPhones.Where(p => p.Id == id).ExecuteDeleteAsync(ct);
        return await GetAsync(db, ct);
    }

    /// The owner has looked at a flagged sale.
    private static async Task<IResult> MarkCheckedAsync(Guid saleId, DaltanoDbContext db, CancellationToken ct)
    {
        // An unknown id updates no row and still answers 204.
        await db.Sales.Where(s => s.Id == saleId).ExecuteUpdateAsync(s => s.SetProperty(x => x.PhoneFlagsChecked, true), ct);
        return Results.NoContent();
    }

    // What a paired phone is, and who on it.

    private static async Task<SalesPhone?> PhoneOfAsync(HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        // An absent header gives an empty string, which ends the lookup with no phone.
        var key = http.Request.Headers[KeyHeader].ToString();
        if (key.Length is 0) return null;
        var hash = PasswordHasher.HashToken(key);
        // Key hashes are unique by index, so at most one phone matches.
        return await db.SalesPhones.FirstOrDefaultAsync(p => p.KeyHash == hash, ct);
    }

    private static async Task<PhoneRulesResponse> RulesAsync(DaltanoDbContext db, SalesPhone phone, CancellationToken ct)
    {
        var s = await SettingsAsync(db, ct);
        var shop = phone.ShopId is { } shopId
            ? await db.Shops.AsNoTracking().Where(x => x.Id == shopId).Select(x => x.Name).FirstOrDefaultAsync(ct) : null;
        // Enabled is false if either the business switch or this phone is off, while PhoneActive
        // reports the phone's own switch alone. The UTC offset is the server's current one, which
        // the phone can use to compare times with the server's clock.
        return new PhoneRulesResponse(
            Enabled: s.PhoneSalesEnabled && phone.IsActive, FromMinutes: s.PhoneSalesFrom, ToMinutes: s.PhoneSalesTo, RadiusMetres: s.PhoneSalesRadius,
            PriceHours: s.PhoneSalesPriceHours, Latitude: phone.Latitude, Longitude: phone.Longitude,
            CreditAllowed: s.CustomerCreditAllowed, BusinessName: s.BusinessName, ShopName: shop ?? "Main shop",
            ServerTime: DateTimeOffset.UtcNow, UtcOffsetMinutes: (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes,
            PhoneActive: phone.IsActive, ShowsTax: TaxRules.ChargesProductTax(s.TaxStatus));
    }

    /// The current rules for a paired phone; asking refreshes its last-seen.
    private static async Task<IResult> GetRulesAsync(HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        var phone = await PhoneOfAsync(http, db, ct);
        // 401 tells the phone its key no longer matches any row, e.g. after RemovePhoneAsync or a
        // newer pairing.
        if (phone is null) return Results.Json(new { Message = "This phone is not paired any more. Pair it again." }, statusCode: 401);
        // The phone row is tracked, so this save writes only the new last-seen time.
        phone.LastSeenAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        return Results.Ok(await RulesAsync(db, phone, ct));
    }

    /// A person signs in on a paired phone with their user name and password; the phone
    /// remembers them, so requests from it may carry their id.
    private static async Task<IResult> SignInAsync(PhoneSignInRequest request, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        // A person may sign in only through a phone that still has a valid key.
        var phone = await PhoneOfAsync(http, db, ct);
        if (phone is null) return Results.Json(new { Message = "This phone is not paired any more. Pair it again." }, statusCode: 401);

        var invalid = Results.Json(new { Message = "Wrong user name or password." }, statusCode: 401);
        // The lookup uses the trimmed, lowercased name, so "  Ana " finds "ana". An empty name
        // skips the query.
        var username = (request.Username ?? "").Trim().ToLowerInvariant();
        var user = username.Length is 0 ? null
            : await db.Users.FirstOrDefaultAsync(u => u.Username == username, ct);
        if (user is null)
        {
            // The password is hashed against a throwaway hash, so an unknown user name costs the
            // same hashing work as a wrong password.
            PasswordHasher.Verify(request.Password ?? "", PasswordHasher.Hash("not-a-user")); // same cost either way
            return invalid;
        }
        // A locked account is refused before the password is checked, so attempts during the lock
        // neither succeed nor add to the failure count.
        if (user.LockedUntil is { } until && until > DateTimeOffset.UtcNow)
            return Results.Json(new { Message = "Too many wrong passwords. Try again later." }, statusCode: 401);
        if (!PasswordHasher.Verify(request.Password ?? "", user.PasswordHash))
        {
            user.FailedLogins++;
            // The fifth wrong password in a row locks the user for 15 minutes and resets the count
            // to 0, so after the lock five more failures are needed.
            if (user.FailedLogins >= 5) { user.LockedUntil = DateTimeOffset.UtcNow.AddMinutes(15); user.FailedLogins = 0; }
            await db.SaveChangesAsync(ct);
            return invalid;
        }
        // Deactivation is reported only after a correct password.
        if (!user.IsActive) return Results.Json(new { Message = "This user has been deactivated." }, statusCode: 401);
        // An admin may still sign in on a paused phone, while everyone else gets 403.
        if (!phone.IsActive && user.Role != UserRole.Admin)
            return Results.Json(new { Message = "This phone is switched off for sales. Ask the owner." }, statusCode: 403);

        // The person's position must allow selling.
        var have = await StaffAccess.PermissionsOfAsync(db, user, ct);
        // Signing in requires the "Sell" permission, even though AuthenticateAsync later adds
        // "Sell" to a phone request's permission claims for everyone.
        if (!have.Contains("Sell")) return Results.Json(new { Message = "Your position doesn't sell. Ask the owner." }, statusCode: 403);

        // The counter reset is written by the same save as the sign-in link below.
        user.FailedLogins = 0;
        // Creates the phone-and-user link on the first sign-in, or updates its time later.
        // AuthenticateAsync refuses any user who has no link for this phone.
        var seen = await db.SalesPhoneUsers.FirstOrDefaultAsync(u => u.PhoneId == phone.Id && u.UserId == user.Id, ct);
        if (seen is null) db.SalesPhoneUsers.Add(new SalesPhoneUser { PhoneId = phone.Id, UserId = user.Id, LastSignInAt = DateTimeOffset.UtcNow });
        else seen.LastSignInAt = DateTimeOffset.UtcNow;
        phone.LastSeenAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);

        // The response also tells the phone whether the person is an admin.
        return Results.Ok(new PhoneSignInResponse(user.Id, user.Username, user.DisplayName, await RulesAsync(db, phone, ct), user.Role == UserRole.Admin));
    }

    /// Signs in a request from a paired phone, on the few routes a phone may use.
    public static async Task<(ClaimsPrincipal? user, string? error)> AuthenticateAsync(
        HttpContext http, DaltanoDbContext db, string scheme, CancellationToken ct)
    {
        // A (null, null) result means the request is not a phone request or not a phone route, so
        // it is left to other sign-in handling. A (null, message) result is a refused phone
        // request.
        if (!http.Request.Headers.ContainsKey(KeyHeader)) return default;
        // A trailing slash is dropped so "/products/" matches "/products"; a bare "/" becomes
        // empty and matches no route.
        var path = (http.Request.Path.Value ?? "/").TrimEnd('/');
        var method = http.Request.Method;
        // && binds tighter than ||, so GET allows "/products", "/customers", "/setup" and any
        // "/products/…/image/thumbnail". POST allows only "/sales".
        var allowed = HttpMethods.IsGet(method) ? path == "/products" || path == "/customers" || path == "/setup" || path.StartsWith("/products/", StringComparison.OrdinalIgnoreCase) && path.EndsWith("/image/thumbnail", StringComparison.OrdinalIgnoreCase)
            : HttpMethods.IsPost(method) && path.Equals("/sales", StringComparison.OrdinalIgnoreCase);
        if (!allowed) return default;
        var phone = await PhoneOfAsync(http, db, ct);
        if (phone is null) return (null, "This phone is not paired any more.");

        // The user id must parse as a GUID and the user must have signed in on this very phone; a
        // sign-in on another phone does not count.
        if (!Guid.TryParse(http.Request.Headers[UserHeader].ToString(), out var userId)
            || !await db.SalesPhoneUsers.AnyAsync(u => u.PhoneId == phone.Id && u.UserId == userId, ct))
            return (null, "Sign in on this phone with your password first.");
        // The user is re-read on every request, so deactivating them takes effect on their next
        // request.
        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user is null || !user.IsActive) return (null, "This user has been deactivated.");
        // As in SignInAsync, only an admin may keep working on a paused phone.
        if (!phone.IsActive && user.Role != UserRole.Admin) return (null, "This phone is switched off for sales.");

        // A phone syncing keeps its last-seen fresh, at most every two minutes.
        if (phone.LastSeenAt is not { } lastSeen || DateTimeOffset.UtcNow - lastSeen > TimeSpan.FromMinutes(2))
        {
            // E.g. last seen five minutes ago triggers a write, while thirty seconds ago does not.
            phone.LastSeenAt = DateTimeOffset.UtcNow;
            await db.SaveChangesAsync(ct);            // a few phones, checked every so often: no real cost
        }

        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new(ClaimTypes.Name, user.DisplayName),
            new(ClaimTypes.Role, user.Role.ToString()),
            new(PhoneClaim, phone.Id.ToString()),
        };
        // One shop claim per shop the user is assigned to.
        claims.AddRange(user.ShopIds.Select(id => new Claim("daltano:shop", id.ToString())));
        // "Discount" is removed and "Sell" added, so phone requests never carry the discount
        // permission and always carry sell. Admins get no permission claims at all.
        var have = (await StaffAccess.PermissionsOfAsync(db, user, ct)).Where(p => p != "Discount").ToHashSet();
        have.Add("Sell");
        if (user.Role != UserRole.Admin)
            claims.AddRange(have.Select(p => new Claim("daltano:perm", p)));
        return (new ClaimsPrincipal(new ClaimsIdentity(claims, scheme)), null);
    }

    /// The phone a request came in on, if any.
    public static async Task<SalesPhone?> CurrentAsync(HttpContext http, DaltanoDbContext db, CancellationToken ct)
        => http.User.FindFirst(PhoneClaim)?.Value is { } id && Guid.TryParse(id, out var phoneId)
            ? await db.SalesPhones.AsNoTracking().FirstOrDefaultAsync(p => p.Id == phoneId, ct) : null;

    /// What is off about a phone sale's time and place.
    public static async Task<List<string>> PlaceAndTimeFlagsAsync(DaltanoDbContext db, SalesPhone phone, DateTimeOffset soldAt,
                                                             double? latitude, double? longitude, CancellationToken ct)
    {
        // Returns readable reasons. An empty list means nothing looks off.
        var flags = new List<string>();
        var settings = await SettingsAsync(db, ct);
        if (!settings.PhoneSalesEnabled) flags.Add("made while phone sales were switched off");
        // The sale time is compared in the server's local time, the same clock the settings'
        // minutes are read against.
        var local = soldAt.ToLocalTime();
        var clock = local.Hour * 60 + local.Minute;
        // When From is after To the window runs past midnight. E.g. with 22:00–06:00 (1320–360),
        // 23:00 (1380) is in hours and 12:00 (720) is flagged. From equal to To flags every time.
        var inHours = settings.PhoneSalesFrom <= settings.PhoneSalesTo
            ? clock >= settings.PhoneSalesFrom && clock < settings.PhoneSalesTo
            : clock >= settings.PhoneSalesFrom || clock < settings.PhoneSalesTo;
        if (!inHours) flags.Add($"sold at {local:HH:mm}, outside {Clock(settings.PhoneSalesFrom)}–{Clock(settings.PhoneSalesTo)}");
        if (latitude is { } la && longitude is { } lo)
        {
            var metres = DistanceMetres(phone.Latitude, phone.Longitude, la, lo);
            // Only distances past one and a half times the radius are flagged. E.g. with a 300 m
            // radius, 400 m passes and 460 m is flagged.
            if (metres > settings.PhoneSalesRadius * 1.5)
                flags.Add($"sold {metres:N0} m from the shop");
        }
        else flags.Add("no location");
        return flags;
    }

    /// <summary>
    /// Haversine great-circle distance on a sphere of 6,371,000 m radius. E.g. 0.001° of latitude
    /// gives about 111 m. Math.Min keeps rounding from pushing Asin's argument above 1, which would
    /// give NaN.
    /// </summary>
    public static double DistanceMetres(double lat1, double lng1, double lat2, double lng2)
    {
        static double Rad(double d) => d * Math.PI / 180;
        var dLat = Rad(lat2 - lat1); var dLng = Rad(lng2 - lng1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
        return 2 * 6371000 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    /// <summary>
    /// Maps the phone tables and the phone columns on existing entities, and sets the settings
    /// defaults.
    /// </summary>
    public static void Configure(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<SalesPhone>(phone =>
        {
            phone.ToTable("sales_phones");
            phone.HasKey(p => p.Id);
            phone.Property(p => p.Name).HasMaxLength(60).IsRequired();
            phone.Property(p => p.KeyHash).HasMaxLength(64).IsRequired();
            // The unique key-hash index backs the lookup in PhoneOfAsync. Phone numbers are unique
            // too, and device ids are indexed but not unique.
            phone.HasIndex(p => p.KeyHash).IsUnique();
            phone.HasIndex(p => p.Number).IsUnique();
            phone.Property(p => p.DeviceId).HasMaxLength(64);
            phone.HasIndex(p => p.DeviceId);
        });
        modelBuilder.Entity<SalesPhoneUser>(link =>
        {
            link.ToTable("sales_phone_users");
            // The composite key allows one link per phone and user, which SignInAsync updates
            // instead of adding a second.
            link.HasKey(u => new { u.PhoneId, u.UserId });
        });
        modelBuilder.Entity<Sale>(sale =>
        {
            sale.HasIndex(s => s.ClientSaleId).IsUnique();   // a sale retried does not become two
            sale.Property(s => s.PhoneReceipt).HasMaxLength(30);
            sale.Property(s => s.PhoneFlags).HasMaxLength(1000);
        });
        modelBuilder.Entity<BusinessSettings>(s =>
        {
            // Defaults: 06:00 to 22:00 as minutes (360 and 1320), a 300 m radius, and prices up to
            // 24 hours old.
            s.Property(x => x.PhoneSalesFrom).HasDefaultValue(6 * 60);
            s.Property(x => x.PhoneSalesTo).HasDefaultValue(22 * 60);
            s.Property(x => x.PhoneSalesRadius).HasDefaultValue(300);
            s.Property(x => x.PhoneSalesPriceHours).HasDefaultValue(24);
        });
    }
}
