using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Business;
using ZalveRex.Api.Data;
using ZalveRex.Api.Sales;
using ZalveRex.Api.Shops;

namespace ZalveRex.Api.Payments;

/// <summary>
/// Request the customer's phone for payment. The API reaches the phone through a payment
/// company, which shows the customer a PIN prompt; you then poll until it is approved.
/// Only when approved does the sale record the payment.
///
/// Three providers, chosen in Settings: Lenco, Flutterwave (which also needs an email for
/// its receipts) and "Practice", which needs no key so a till can train without a phone.
///
/// The key must never leave the server: it is stored on the settings row and only its
/// last four characters are ever returned.
/// </summary>
public static class MobileMoneyEndpoints
{
    // What the user picked, and what it lives under in the settings row.
    public const string Lenco = "Lenco";
    public const string Flutterwave = "Flutterwave";
    public const string Practice = "Practice";
    /// <summary>
    /// PinTime is not read anywhere in this file.
    /// </summary>
    public static readonly TimeSpan PinTime = TimeSpan.FromMinutes(3);

    private static readonly string[] Providers = [Lenco, Flutterwave, Practice];

    private static MobileMoneySettingsDto ToDto(BusinessSettings s) => new(
        s.MobileMoneyEnabled,
        ProviderName(s),
        s.MobileMoneyEmail,
        HasKey: !string.IsNullOrEmpty(s.MobileMoneySecret),
        // The last four characters, so whoever set the key knows which one is saved
        // without being shown all of it.
        KeyHint: string.IsNullOrEmpty(s.MobileMoneySecret) || s.MobileMoneySecret.Length < 4
            ? null
            : s.MobileMoneySecret[^4..],
        IsTestMode: IsTest(s),
        TestMode: s.MobileMoneyTestMode,
        IsPractice: ProviderName(s) == Practice);

    /// <summary>
    /// With no provider saved, the business is treated as Practice, so a new install is ready to
    /// train on without a key.
    /// </summary>
    private static string ProviderName(BusinessSettings s) => s.MobileMoneyProvider ?? Practice;

    /// <summary>Only a test: practice, Lenco in test mode, or a test key.</summary>
    private static bool IsTest(BusinessSettings s) => ProviderName(s) switch
    {
        Practice => true,
        // Lenco has its own test switch; the others are in test when the key says so.
        Lenco => s.MobileMoneyTestMode,
        _ => s.MobileMoneySecret?.Contains("_TEST", StringComparison.OrdinalIgnoreCase) == true,
    };

    /// <summary>Ready to make a request: on, with a key and, for Flutterwave, an email for
    /// its receipts. Practice is always ready, which is its whole point.</summary>
    private static bool IsReady(BusinessSettings s) => s.MobileMoneyEnabled && ProviderName(s) switch
    {
        Practice => true,
        Flutterwave => !string.IsNullOrEmpty(s.MobileMoneySecret) && !string.IsNullOrEmpty(s.MobileMoneyEmail),
        _ => !string.IsNullOrEmpty(s.MobileMoneySecret),
    };

    public static IEndpointRouteBuilder MapMobileMoneyEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/mobile-money");

        group.MapGet("/available", GetAvailableAsync);

        group.MapPost("/requests", StartAsync);
        group.MapGet("/requests/{id:guid}", GetAsync);
        group.MapPost("/requests/{id:guid}/cancel", CancelAsync);

        // What the settings page reads and saves. The secret never comes back.
        group.MapGet("/settings", GetSettingsAsync).RequireAuthorization("Admin");
        group.MapPut("/settings", SaveSettingsAsync).RequireAuthorization("Admin");

        return app;
    }

    private static async Task<IResult> GetSettingsAsync(
        DaltanoDbContext db, CancellationToken ct)
    {
        // All business settings live on the single row with Id 1. FirstAsync throws if that row is
        // missing.
        var settings = await db.BusinessSettings.AsNoTracking().FirstAsync(s => s.Id == 1, ct);
        return Results.Ok(ToDto(settings));
    }

    private static async Task<IResult> SaveSettingsAsync(
        SaveMobileMoneySettingsRequest request, DaltanoDbContext db, CancellationToken ct)
    {
        var settings = await db.BusinessSettings.FirstAsync(s => s.Id == 1, ct);
        var errors = new Dictionary<string, string[]>();

        // The match ignores case and surrounding spaces, and the stored value is always the
        // canonical spelling from Providers.
        var provider = Providers.FirstOrDefault(p =>
            p.Equals(request.Provider?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (provider is null)
            errors["provider"] = ["Choose Practice, Lenco or Flutterwave."];

        var email = (request.Email ?? "").Trim();
        // An empty email is allowed at this point. Flutterwave's need for one is checked further
        // down, and only when the feature is enabled.
        if (email.Length > 200 || (email.Length > 0 && !email.Contains('@')))
            errors["email"] = ["Enter an email address, e.g. payments@yourshop.co.zm."];

        var secret = (request.SecretKey ?? "").Trim();
        if (secret.Length > 200)
            errors["secretKey"] = ["That doesn't look like a secret key."];

        // A Flutterwave secret starts FLWSECK; one starting FLWPUBK is its other, public
        // key, which cannot do anything here. Catch the swap before it is saved.
        if (provider == Flutterwave && secret.Length > 0
            && !secret.StartsWith("FLWSECK", StringComparison.OrdinalIgnoreCase))
            errors["secretKey"] = ["Use the Secret key from Flutterwave (it starts with FLWSECK), not the public key."];

        // The key already saved covers this if the provider stays the same; it only has
        // to be new when there is none yet or the provider is changing.
        bool sameProvider = provider == ProviderName(settings);
        bool haveSecret = secret.Length > 0 || (sameProvider && !string.IsNullOrEmpty(settings.MobileMoneySecret));
        // A disabled setup can be saved without a key, so an administrator can pick a provider
        // before having one.
        if (request.Enabled && provider is not null && provider != Practice && !haveSecret)
            errors["secretKey"] = ["Enter the secret key first."];

        if (request.Enabled && provider == Flutterwave && email.Length == 0)
            errors["email"] = ["Enter the email for payment receipts first (Flutterwave needs one)."];

        if (errors.Count > 0)
            return Results.ValidationProblem(errors);

        settings.MobileMoneyEnabled = request.Enabled;
        settings.MobileMoneyProvider = provider;
        settings.MobileMoneyEmail = email.Length == 0 ? null : email;
        // A missing TestMode keeps the saved value rather than turning test mode off.
        if (request.TestMode is { } testMode)
            settings.MobileMoneyTestMode = testMode;

        // A blank key means "keep what is saved". It only clears the saved key when the provider
        // changes, so an old company's key is never sent to a new one.
        if (secret.Length > 0)
            settings.MobileMoneySecret = secret;
        else if (!sameProvider)
            settings.MobileMoneySecret = null;

        await db.SaveChangesAsync(ct);
        return Results.Ok(ToDto(settings));
    }

    private static async Task<IResult> GetAvailableAsync(DaltanoDbContext db, CancellationToken ct)
    {
        var settings = await db.BusinessSettings.AsNoTracking().FirstAsync(x => x.Id == 1, ct);
        return Results.Ok(new MobileMoneyAvailability(IsReady(settings), IsTest(settings), ProviderName(settings) == Practice));
    }

    private static async Task<IResult> StartAsync(
        StartMobileMoneyRequest request, HttpContext http, DaltanoDbContext db,
        IHttpClientFactory httpFactory, ILoggerFactory logs, CancellationToken ct)
    {
        if (!Users.CurrentUser.MayCollectPayments(http))
            return Results.Json(new { Error = "You may not take payments." }, statusCode: 403);

        var settings = await db.BusinessSettings.AsNoTracking().FirstAsync(s => s.Id == 1, ct);
        // This rejects the request up front when the feature is off or missing a key or email,
        // before any phone or amount checks are made.
        if (!IsReady(settings))
            return Results.Conflict(new { Error = "Mobile money requests are not set up. An administrator can do it in Settings → Mobile money." });

        var errors = new Dictionary<string, string[]>();
        var phone = ZambianPhone.Normalise(request.Phone);
        if (phone is null)
            errors["phone"] = ["Enter the customer's mobile money number, e.g. 0971234567."];

        // A network chosen explicitly wins. Otherwise the network is worked out from the number,
        // and that only happens once the number is valid.
        var network = ZambianPhone.Network(request.Network) ?? (phone is null ? null : ZambianPhone.NetworkOf(phone));
        if (phone is not null && network is null)
            errors["network"] = ["Choose the network: MTN, Airtel or Zamtel."];

        // The amount has to be positive with no more than two decimals. For example, 12.50 is
        // accepted but 12.505 and 0 are rejected.
        if (request.Amount is not { } amount || amount <= 0 || !Money.HasAtMostTwoDecimals(amount))
            errors["amount"] = ["Enter the amount to request."];

        if (errors.Count > 0)
            return Results.ValidationProblem(errors);

        var provider = Provider(settings, httpFactory);
        var secret = settings.MobileMoneySecret ?? "";

        // The phone that was just being asked is the usual reason for a second prompt, and
        // sending one to a handset that is already showing one is what confuses a customer.
        // A request for the same phone and amount in the last twenty minutes is asked about
        // first; a request already used for a sale, or cancelled, is not in the way.
        var since = DateTimeOffset.UtcNow.AddMinutes(-20);
        // At most the three newest matches are looked at. A Successful one that is still unused is
        // handed back instead of prompting the phone again.
        var earlier = await db.MobileMoneyRequests
            .Where(r => r.Phone == phone && r.Amount == request.Amount && r.SaleId == null
                && r.CreatedAt >= since && (r.Status == MobileMoneyStatus.Pending
                || r.Status == MobileMoneyStatus.Successful))
            .OrderByDescending(r => r.CreatedAt).Take(3).ToListAsync(ct);
        foreach (var mm in earlier)
        {
            // Each earlier request is checked with the provider it was made with, which may not be
            // the one chosen now; the saved secret goes only to the provider it belongs to.
            if (mm.Status != MobileMoneyStatus.Successful)
                await RefreshAsync(db, Provider(settings, httpFactory, mm.Provider), SecretFor(settings, mm), mm, logs, ct, force: true);

            if (mm.Status == MobileMoneyStatus.Successful)
                return Results.Ok(ToResponse(mm, settings,
                    message: "This customer's earlier payment went through: it is used for this sale."));
        }

        var mobileMoney = new MobileMoneyRequest
        {
            Id = Guid.CreateVersion7(),
            Reference = "PK-" + Guid.NewGuid().ToString("N")[..20].ToUpperInvariant(),
            Provider = provider.Name,
            Phone = phone!,
            Network = network!,
            Amount = request.Amount!.Value,
            Status = MobileMoneyStatus.Pending,
            UserId = Users.CurrentUser.Id(http),
            CreatedAt = DateTimeOffset.UtcNow,
        };

        // The request belongs to the shop of the till that made it.
        (mobileMoney.ShopId, _) = await ShopContext.ForWriteAsync(http, db, ct);

        db.MobileMoneyRequests.Add(mobileMoney);
        await db.SaveChangesAsync(ct);

        try
        {
            var answer = await provider.ChargeAsync(secret, mobileMoney, settings.MobileMoneyEmail ?? "", ct);
            Apply(mobileMoney, answer);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            logs.CreateLogger("MobileMoney")
                .LogWarning(e, "Mobile money request {Reference} could not be sent", mobileMoney.Reference);
            Apply(mobileMoney, new ProviderAnswer(MobileMoneyStatus.Pending,
                ProviderReference: null,
                Message: "The payment company could not be reached. Checking..."));
        }

        await db.SaveChangesAsync(ct);
        return Results.Ok(ToResponse(mobileMoney, settings));
    }

    /// <summary>How the payment company is spoken to, by name or by what the business uses.</summary>
    private static IMobileMoneyProvider Provider(
        BusinessSettings s, IHttpClientFactory httpFactory, string? name = null)
        => (name ?? ProviderName(s)) switch
        {
            Practice => new PracticeProvider(),
            Lenco => new LencoProvider(httpFactory.CreateClient("mobile-money"), s.MobileMoneyTestMode),
            _ => new FlutterwaveProvider(httpFactory.CreateClient("mobile-money")),
        };

    /// <summary>
    /// A request as it stands, asking the payment company about it first while it is
    /// still pending.
    /// </summary>
    private static async Task<IResult> GetAsync(
        Guid id, DaltanoDbContext db, IHttpClientFactory httpFactory, ILoggerFactory logs,
        CancellationToken ct)
    {
        var mm = await db.MobileMoneyRequests.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (mm is null)
            return Results.NotFound(new { Error = "Payment request not found." });

        var settings = await db.BusinessSettings.AsNoTracking().FirstAsync(x => x.Id == 1, ct);
        // Requests that have already finished are returned as stored, with no call to the
        // provider.
        if (mm.Status == MobileMoneyStatus.Pending)
            await RefreshAsync(db, Provider(settings, httpFactory, mm.Provider), SecretFor(settings, mm), mm, logs, ct);

        return Results.Ok(ToResponse(mm, settings));
    }

    private static async Task<IResult> CancelAsync(
        Guid id, DaltanoDbContext db, IHttpClientFactory httpFactory, ILoggerFactory logs,
        CancellationToken ct)
    {
        var mm = await db.MobileMoneyRequests.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (mm is null)
            return Results.NotFound(new { Error = "Payment request not found." });

        var settings = await db.BusinessSettings.AsNoTracking().FirstAsync(x => x.Id == 1, ct);

        // One last look at the phone first: it may have been entered between the last
        // refresh and this, and the payment company has the say in that.
        if (mm.Status == MobileMoneyStatus.Pending)
            await RefreshAsync(db, Provider(settings, httpFactory, mm.Provider), SecretFor(settings, mm), mm, logs, ct, force: true);

        // This re-check runs after the forced refresh, so a payment that went through at the last
        // moment is reported as successful instead of being cancelled.
        if (mm.Status == MobileMoneyStatus.Pending)
        {
            mm.Status = MobileMoneyStatus.Cancelled;
            mm.CompletedAt = DateTimeOffset.UtcNow;
            await db.SaveChangesAsync(ct);
        }

        return Results.Ok(ToResponse(mm, settings));
    }

    /// <summary>The saved secret, for a request made with the provider it belongs to; none for
    /// a request made with an earlier provider.</summary>
    private static string SecretFor(BusinessSettings s, MobileMoneyRequest mm) =>
        mm.Provider == ProviderName(s) ? s.MobileMoneySecret ?? "" : "";

    private static async Task RefreshAsync(
        DaltanoDbContext db, IMobileMoneyProvider provider, string secret,
        MobileMoneyRequest mm, ILoggerFactory logs, CancellationToken ct, bool force = false)
    {
        // The till polls often: the payment company is asked about a request at most once
        // every three seconds. A forced check, such as a cancel, asks at once.
        if (!force && mm.CheckedAt is { } since
            && DateTimeOffset.UtcNow - since < TimeSpan.FromSeconds(3))
            return;

        mm.CheckedAt = DateTimeOffset.UtcNow;
        try
        {
            var answer = await provider.CheckAsync(secret, mm, ct);
            // A success counts only if it covers the full amount and, when a currency is
            // reported, is in kwacha; otherwise the request fails.
            if (answer.Status == MobileMoneyStatus.Successful
                && (answer.Amount is { } settled && settled < mm.Amount
                    || answer.Currency is { } currency && !currency.Equals("ZMW", StringComparison.OrdinalIgnoreCase)))
                answer = new ProviderAnswer(MobileMoneyStatus.Failed, answer.ProviderReference,
                    Message: $"The payment company reports {answer.Currency} {answer.Amount:N2}, not K {mm.Amount:N2}. Check it in the {mm.Provider} dashboard.");

            // A check already in flight when Try again was pressed may answer pending
            // a moment later: it must not take the cancellation away.
            if (mm.Status == MobileMoneyStatus.Cancelled && answer.Status != MobileMoneyStatus.Successful)
                return;

            Apply(mm, answer);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // A flaky check must not end the request: the next one decides.
            logs.CreateLogger("MobileMoney")
                .LogWarning(e, "Mobile money check {Reference} failed", mm.Reference);
        }

        // This save runs even after a caught error, so the new CheckedAt is stored and the
        // three-second throttle still applies.
        await db.SaveChangesAsync(ct);
    }

    private static void Apply(MobileMoneyRequest mm, ProviderAnswer answer)
    {
        if (answer.ProviderReference is not null)
            mm.ProviderReference = answer.ProviderReference;
        if (answer.Message is not null)
            mm.Message = answer.Message.Length > 300 ? answer.Message[..300] : answer.Message;

        // When the status is unchanged, CompletedAt is left alone. This keeps repeated identical
        // answers from moving the completion time.
        if (answer.Status == mm.Status)
            return;

        mm.Status = answer.Status;
        // CompletedAt is set when the request leaves Pending for any final status, not only
        // Success.
        if (answer.Status != MobileMoneyStatus.Pending)
            mm.CompletedAt = DateTimeOffset.UtcNow;
    }

    private static MobileMoneyRequestResponse ToResponse(
        MobileMoneyRequest mm, BusinessSettings s, string? message = null) => new(
            mm.Id, mm.Phone, mm.Network, mm.Amount, mm.Status.ToString(),
            mm.ProviderReference, message ?? mm.Message,
            IsTestMode: mm.Provider == Practice || IsTest(s),
            IsPractice: mm.Provider == Practice);

    /// <summary>
    /// Checks the mobile money requests a sale's payments name, matched by position: each
    /// must have gone through, be unused and match its payment's amount. The payment takes
    /// the provider's reference, and the requests claimed are returned.
    /// </summary>
    public static async Task<List<MobileMoneyRequest>> ClaimAsync(
        DaltanoDbContext db, IReadOnlyList<PaymentRequest> requests,
        IReadOnlyList<SalePayment> payments, Dictionary<string, string[]> errors, CancellationToken ct)
    {
        // Two tills finishing a sale at the same moment must not both take the one paid
        // request: the winner's copy is locked, and the loser re-reads what it decided.
        var claimed = new List<MobileMoneyRequest>();
        // Requests and payments are paired by index, and any extra entries in the longer list are
        // never looked at. An entry that names no request is skipped, so cash and card payments
        // pass through untouched.
        for (var i = 0; i < requests.Count && i < payments.Count; i++)
        {
            if (requests[i].MobileMoneyRequestId is not { } id)
                continue;

            // The row lock holds until the surrounding transaction ends. The re-read below then
            // sees what a till that finished first has written.
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"SELECT 1 FROM mobile_money_requests WHERE \"Id\" = {id} FOR UPDATE", ct);

            var mm = await db.MobileMoneyRequests.FirstOrDefaultAsync(r => r.Id == id, ct);

            if (mm is null || mm.Status != MobileMoneyStatus.Successful)
            {
                errors[$"payments[{i}]"] = ["This mobile money payment has not gone through. Ask the customer to pay again."];
            }
            else if (mm.SaleId is not null || claimed.Contains(mm))
            {
                errors[$"payments[{i}]"] = ["This mobile money payment was already used for another sale."];
            }
            else if (payments[i].Method != PaymentMethod.MobileMoney || payments[i].Amount != mm.Amount)
            {
                errors[$"payments[{i}]"] = [$"The mobile money payment was K {mm.Amount:N2}; the sale's payment must be the same."];
            }
            else
            {
                // The sale shows the payment company's reference when there is one, and falls back
                // to our own PK- reference otherwise.
                payments[i].Reference = mm.ProviderReference ?? mm.Reference;
                claimed.Add(mm);
            }
        }

        return claimed;
    }

    public static void Configure(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<MobileMoneyRequest>(r =>
        {
            r.ToTable("mobile_money_requests");
            r.HasKey(x => x.Id);
            r.Property(x => x.Reference).HasMaxLength(40).IsRequired();
            r.HasIndex(x => x.Reference).IsUnique();
            r.Property(x => x.Provider).HasMaxLength(30).IsRequired();
            r.Property(x => x.Phone).HasMaxLength(20).IsRequired();
            r.Property(x => x.Network).HasMaxLength(10).IsRequired();
            r.Property(x => x.Amount).HasPrecision(18, 2);
            r.Property(x => x.Status).HasConversion<string>().HasMaxLength(12);
            r.Property(x => x.ProviderReference).HasMaxLength(100);
            r.Property(x => x.Message).HasMaxLength(300);
            r.HasIndex(x => new { x.Phone, x.CreatedAt });
            r.HasIndex(x => x.SaleId);
        });

        modelBuilder.Entity<BusinessSettings>(s =>
        {
            s.Property(x => x.MobileMoneyProvider).HasMaxLength(30);
            s.Property(x => x.MobileMoneyEmail).HasMaxLength(200);
            s.Property(x => x.MobileMoneySecret).HasMaxLength(200);
        });
    }
}
