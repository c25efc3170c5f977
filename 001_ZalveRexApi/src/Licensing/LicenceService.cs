using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using ZalveRex.Api.Business;
using ZalveRex.Api.Data;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Tills;
using ZalveRex.Licensing;

namespace ZalveRex.Api.Licensing;

/// <summary>
/// The device's own idea of whether it is allowed to sell.
/// </summary>
/// <remarks>
/// Decided here, on the device, from the signed licence and this installation's own clock. Reading the status
/// never calls the licensing server, so an offline POS is not held hostage by a server it cannot reach.
///
/// If this calls a server to ask whether a device may carry on selling, the design has gone wrong.
/// </remarks>
public sealed class LicenceService(
    IServiceScopeFactory scopes,
    IHttpClientFactory httpClients,
    IOptions<LicensingClientOptions> options,
    TimeProvider clock,
    ILogger<LicenceService> logger
)
{
    public const string HttpClientName = "licensing";

    private const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE42Ml4pONLOBmceCeEEBKQrnb1Zvd\r\nS4pLqDiG1MplsOslemGEHgkhQlv7X4pKpJMXGhuIpno2Sr4jMxjvEqqncw==\r\n-----END PUBLIC KEY-----";

    private readonly SemaphoreSlim _gate = new(1, 1);
    private LicenceStatusResponse? _cached;
    private DateTimeOffset _cachedAt;

    private LicensingClientOptions Options => options.Value;

    /// <summary>Where the till is right now. Never calls the server.</summary>
    public async Task<LicenceStatusResponse> GetStatusAsync(CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        // Read once into a local, so a write from another call between the check and the return
        // cannot swap in a different object.
        var cached = _cached;
        // Status is reused for 30 seconds to spare the database on frequent polling. A server
        // check replaces it at once.
        if (cached is not null && now - _cachedAt < TimeSpan.FromSeconds(30))
            return cached;

        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DaltanoDbContext>();
        var state = await GetOrCreateStateAsync(db, ct);
        var shop = await ZalveRex.Api.Business.BusinessSettings.GetAsync(db, ct);

        // The highest time seen is written down at most once an hour, so the till does not decide with a
        // date earlier than one it has already seen.
        if (now - state.HighestSeenAt > TimeSpan.FromHours(1))
        {
            state.HighestSeenAt = now;
            await db.SaveChangesAsync(ct);
        }

        _cached = Describe(state, shop?.BusinessType.ToString());
        _cachedAt = now;
        return _cached;
    }

    /// <summary>Checks a key with the server now, so the owner finds out whether it worked there and then.</summary>
    public async Task<(LicenceStatusResponse? Status, string? Error)> ActivateAsync(string key, CancellationToken ct)
    {
        // A build that was never given the licensing public key cannot check a licence, and it needs to say
        // so, plainly.
        if (string.IsNullOrWhiteSpace(PublicKeyPem))
            return (null, "Licensing is not set up in this version of ZalveRex.");

        var normalized = LicenceKeys.Normalize(key);
        return await CheckWithServerAsync(normalized, ct);
    }

    /// <summary>Checks with the server now, with the key the till already has.</summary>
    /// <remarks>
    /// A build without the licensing public key has nothing to check with, and only reports the status it has.
    /// </remarks>
    public async Task<(LicenceStatusResponse? Status, string? Error)> RefreshAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(PublicKeyPem))
            return (await GetStatusAsync(ct), null);
        return await CheckWithServerAsync(null, ct);
    }

    /// <summary>Changes to the business details ask the server now, in the background, so the licence reflects them.</summary>
    public void RefreshInBackground()
    {
        // Fire and forget: the caller never waits, and failures are only logged, so a business
        // details change never fails because the server is unreachable.
        _ = Task.Run(async () =>
        {
            try { await RefreshAsync(CancellationToken.None); }
            catch (Exception ex) { logger.LogWarning(ex, "Licence check after a business details change failed"); }
        });
    }

    private async Task<(LicenceStatusResponse? Status, string? Error)> CheckWithServerAsync(string? newKey, CancellationToken ct)
    {
        // One server check at a time in this process, so two checks do not both write the licence
        // state and the cache.
        await _gate.WaitAsync(ct);
        try
        {
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<DaltanoDbContext>();
            var state = await GetOrCreateStateAsync(db, ct);

            // The hub's questions are signed with this installation's own secret. An installation made
            // before there was such a secret gets one now.
            state.InstallationSecret ??= NewSecret();

            var shop = await ZalveRex.Api.Business.BusinessSettings.GetAsync(db, ct);

            // The shops and tills the licence is asked about: one more of each than those already active.
            var shops = 1 + await db.Shops.CountAsync(s => s.IsActive, ct);
            var tills = 1 + await db.Tills.CountAsync(t => t.IsActive, ct);

            var key = newKey ?? state.LicenceKey;
            string? why = null;
            var client = httpClients.CreateClient(HttpClientName);

            try
            {
                // No licence key yet: the till asks for its own trial.
                using var response = string.IsNullOrEmpty(key)
                    ? await client.PostAsJsonAsync("v1/trial", new TrialRequest(
                        state.InstallationId,
                        shop?.BusinessName, shop?.BusinessType.ToString(), Environment.MachineName, AppVersion,
                        shop?.Phone, shop?.Town, shops, state.InstallationSecret, tills, shop?.RequestedServices), ct)
                    : await client.PostAsJsonAsync("v1/activate", new ActivateRequest(
                        key, state.InstallationId, shop?.BusinessName, shop?.BusinessType.ToString(),
                        Environment.MachineName, AppVersion, shop?.Phone, shop?.Town, shops, state.InstallationSecret,
                        tills, shop?.RequestedServices), ct);

                if (response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadFromJsonAsync<LicenceResponse>(ct);
                    // A successful HTTP answer is not enough: the licence must verify against the
                    // public key and name this installation, or nothing is stored and the previous
                    // licence stays in force.
                    var doc = body is null ? null : Verify(body.Licence, state.InstallationId, out why);
                    if (doc is not null)
                    {
                        state.LicenceText = body!.Licence;
                        state.ServerMessage = body.Message;
                        // The key is saved only alongside a licence that verified, so a mistyped
                        // key never replaces a working one.
                        if (newKey is not null) state.LicenceKey = newKey;
                    }
                }
                else
                {
                    why = await ReadErrorAsync(response, ct);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                why = "The licensing server could not be reached. Check the internet connection.";
                logger.LogInformation(ex, "Licence check failed");
            }

            // The highest clock at any check is kept, so the till does not show or decide with a date earlier
            // than one it has already seen.
            var now = clock.GetUtcNow();
            state.LastCheckAt = now;
            state.LastCheckError = why;
            if (now > state.HighestSeenAt)
                state.HighestSeenAt = now;

            await db.SaveChangesAsync(ct);

            _cached = Describe(state, shop?.BusinessType.ToString());
            _cachedAt = now;
            // An activation that failed answers with the error alone, so a new key is not shown as
            // accepted. A refresh always returns the status, with the error kept in
            // LastCheckError. The stored key changes only when the new licence verified.
            if (newKey is not null && why is not null)
                return (null, why);
            return (_cached, null);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Turns the stored licence and the clock into what the till is allowed to do.</summary>
    private LicenceStatusResponse Describe(LicenceState state, string? businessType)
    {
        // The time the decision is made against: the later of the clock now and the highest time this
        // installation has already seen, so winding the clock back does not stretch a trial or a licence.
        var now = clock.GetUtcNow();
        // Example: if HighestSeenAt is 10 June and the clock has been set back to 1 June,
        // decisions use 10 June.
        var effectiveNow = state.HighestSeenAt > now ? state.HighestSeenAt : now;

        LicenceStatusResponse Build(string stateName, LicenceKind kind, string? plan, string? customer,
            int shops, int tills, DateTimeOffset? validUntil, DateTimeOffset? paidUntil, DateTimeOffset? updatesUntil,
            DateTimeOffset? daysTo, bool isExpired, IEnumerable<LicenceFeature> features, string text) =>
            new(stateName, kind.ToString(),
                plan, customer, shops, tills,
                validUntil, paidUntil, updatesUntil,
                daysTo is null ? null : DaysLeft(daysTo.Value, effectiveNow),
                isExpired && Options.Enforce,
                text,
                state.InstallationId,
                !string.IsNullOrEmpty(state.LicenceKey),
                string.IsNullOrEmpty(state.LicenceKey) ? null : LicenceKeys.Hint(state.LicenceKey),
                state.LastCheckAt, state.LastCheckError,
                Features.ActiveFor(features, businessType, effectiveNow));

        // A stored licence that no longer verifies, or names another installation, falls back to
        // the local trial counted from CreatedAt, as if there were no licence.
        var doc = string.IsNullOrWhiteSpace(PublicKeyPem) ? null : Verify(state.LicenceText, state.InstallationId, out _);

        if (doc is null)
        {
            // No licence yet, or one that does not verify: a free trial from when the installation was
            // created, which runs out on its own.
            var trialEnds = state.CreatedAt.AddDays(Options.LocalTrialDays);
            var trialOver = effectiveNow >= trialEnds;
            return Build(
                trialOver ? "Expired" : "Trial",
                LicenceKind.Trial, "Trial", "", 3, 3,
                trialEnds, null, null,
                trialEnds, trialOver,
                Features.Everything(),
                trialOver
                    ? "The free trial has ended. Enter a licence key to keep selling. Your data is safe and can still be viewed and printed."
                    : $"Free trial: {DaysLeft(trialEnds, effectiveNow)} days left.");
        }

        var isExpired = effectiveNow >= doc.ValidUntil;
        var lifetime = doc.Kind == LicenceKind.Perpetual;

        // For a subscription, what matters is the date it has been paid up to.
        var paidUntil = doc.Kind == LicenceKind.Subscription ? doc.PaidUntil ?? doc.ValidUntil : doc.ValidUntil;

        var message = isExpired
            ? (doc.Kind == LicenceKind.Trial
                ? "The free trial has ended. Enter a licence key to keep selling. Your data is safe and can still be viewed and printed."
                : "The licence has run out. The POS is read-only until it is renewed. Your data is safe and can still be viewed and printed.")
            : doc.Kind == LicenceKind.Trial
                ? $"Free trial: {DaysLeft(doc.ValidUntil, effectiveNow)} days left."
                : lifetime
                    ? $"Licensed for good.{(doc.UpdatesUntil is { } upd ? $" Updates included until {upd:d MMM yyyy}." : "")}"
                    : $"Subscription paid until {paidUntil:d MMM yyyy}.";

        if (!string.IsNullOrWhiteSpace(state.ServerMessage))
            message = message + " " + state.ServerMessage;

        return Build(
            isExpired ? "Expired" : doc.Kind == LicenceKind.Trial ? "Trial" : "Active",
            doc.Kind, doc.PlanName, doc.CustomerName, doc.MaxShops, doc.MaxTills,
            lifetime ? null : doc.ValidUntil, doc.PaidUntil, doc.UpdatesUntil,
            lifetime ? null : paidUntil, isExpired,
            doc.Features ?? (doc.Kind == LicenceKind.Trial ? Features.Everything() : Array.Empty<LicenceFeature>()),
            message);
    }

    /// <summary>
    /// Rounds part days up and never goes below zero. Example: 2.1 days left shows 3; 0.5 days
    /// shows 1; any time past the end shows 0.
    /// </summary>
    private static int DaysLeft(DateTimeOffset end, DateTimeOffset now) =>
        Math.Max(0, (int)Math.Ceiling((end - now).TotalDays));

    /// <summary>Checks a signed licence, and that it is for this installation.</summary>
    private static LicenceDocument? Verify(string? text, Guid installationId, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Checks the signature against the embedded public key; a licence signed for any other
        // installation is refused below even if the signature is good.
        var doc = LicenceCodec.Verify(text, PublicKeyPem, out var why);
        if (doc is null) { error = why; return null; }

        if (doc.InstallationId != installationId)
        {
            error = "This licence belongs to another installation.";
            return null;
        }
        return doc;
    }

    private static async Task<string?> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<ErrorBody>(ct);
            if (!string.IsNullOrWhiteSpace(body?.Error)) return body!.Error;
        }
        catch (Exception) { /* fall through */ }
        return $"The licensing server answered {(int)response.StatusCode}.";
    }

    /// <summary>
    /// The secret that signs the hub's questions for this installation.
    /// </summary>
    private static string NewSecret() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string AppVersion =>
        typeof(LicenceService).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    /// <summary>
    /// Creates this installation's licence state the first time it is needed, including its identifier.
    /// </summary>
    private async Task<LicenceState> GetOrCreateStateAsync(DaltanoDbContext db, CancellationToken ct)
    {
        // The licence state is a single row with Id 1 for the whole installation.
        var state = await db.LicenceStates.FirstOrDefaultAsync(s => s.Id == 1, ct);
        if (state is not null) return state;

        var now = clock.GetUtcNow();
        state = new LicenceState { InstallationId = Guid.NewGuid(), CreatedAt = now, HighestSeenAt = now };
        db.LicenceStates.Add(state);
        try
        {
            await db.SaveChangesAsync(ct);
            return state;
        }
        catch (DbUpdateException ex) when (ex.InnerException is Npgsql.PostgresException { SqlState: "23505" })
        {
            // Another request got there first: use the row that is there, so this installation has one
            // identifier and not two.
            db.Entry(state).State = EntityState.Detached;
            return await db.LicenceStates.FirstAsync(s => s.Id == 1, ct);
        }
    }

    private sealed record ErrorBody(string? Error);

    /// <summary>Asks the licensing server for a short code that adds this business to the phone.</summary>
    public async Task<(LinkCodeResponse? Response, string? Error)> CreateLinkCodeAsync(string phoneAddress, CancellationToken ct)
    {
        // Run first so the installation has a secret before asking the hub. The refresh result and
        // any error are ignored; the request goes ahead either way.
        await RefreshAsync(ct);

        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DaltanoDbContext>();
        var state = await GetOrCreateStateAsync(db, ct);
        var client = httpClients.CreateClient(HttpClientName);

        try
        {
            using var response = await client.PostAsJsonAsync("hub/v1/link-codes", new LinkCodeRequest(
                state.InstallationId, state.InstallationSecret, phoneAddress), ct);
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<LinkCodeResponse>(ct);
                return (result, null);
            }
            return (null, await ReadErrorAsync(response, ct));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            logger.LogInformation(ex, "Link code request failed");
            return (null, "Daltano could not be reached. Adding a business to the phone needs internet on this computer.");
        }
    }

    /// <summary>Asks the licensing server for this business's own referral code, or to join with an introducer's code.</summary>
    public async Task<(ReferralStatusResponse? Response, string? Error)> ReferralAsync(string? introducerCode, CancellationToken ct)
    {
        await RefreshAsync(ct);

        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DaltanoDbContext>();
        var state = await GetOrCreateStateAsync(db, ct);
        var client = httpClients.CreateClient(HttpClientName);

        try
        {
            var path = string.IsNullOrWhiteSpace(introducerCode) ? "v1/referrals/business" : "v1/referrals/business/join";
            using var response = await client.PostAsJsonAsync(path, new BusinessReferralRequest(
                state.InstallationId, state.InstallationSecret, introducerCode?.Trim()), ct);
            if (response.IsSuccessStatusCode)
                return (await response.Content.ReadFromJsonAsync<ReferralStatusResponse>(ct), null);

            var message = await ReadErrorAsync(response, ct);
            // An older server (one not updated for referrals) has no such route: say so plainly rather than
            // repeating the generic "the licensing server answered ...".
            if (response.StatusCode == HttpStatusCode.NotFound && message is { } m && m.StartsWith("The licensing server answered"))
                message = "The Daltano licensing server doesn't offer referral codes yet (it needs updating).";
            return (null, message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            logger.LogInformation(ex, "Referral request failed");
            return (null, "Daltano could not be reached. The referral code needs internet on this computer.");
        }
    }

    /// <summary>Asks the licensing server for a token to reach this POS over the internet, so no one needs to paste an address and token by hand.</summary>
    public async Task<(RemoteAccessTokenResponse? Response, string? Error)> GetRemoteAccessAsync(CancellationToken ct)
    {
        // Keep the licence up to date first.
        await RefreshAsync(ct);

        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DaltanoDbContext>();
        var state = await GetOrCreateStateAsync(db, ct);
        var client = httpClients.CreateClient(HttpClientName);

        try
        {
            using var response = await client.PostAsJsonAsync("hub/v1/remote-access", new RemoteAccessTokenRequest(
                state.InstallationId, state.InstallationSecret), ct);
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<RemoteAccessTokenResponse>(ct);
                return (result, null);
            }
            var message = await ReadErrorAsync(response, ct);
            if (response.StatusCode == HttpStatusCode.NotFound && message is { } m && m.StartsWith("The licensing server answered"))
                message = "The Daltano licensing server doesn't offer automatic set-up yet (it needs updating). Paste the address and token by hand for now.";
            return (null, message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            logger.LogInformation(ex, "Remote access request failed");
            return (null, "Daltano could not be reached (it needs internet on this computer). You can paste the address and token by hand instead.");
        }
    }

    /// <summary>The installation identifier and the secret that signs this installation's questions.</summary>
    public async Task<(Guid InstallationId, string InstallationSecret)> HubCredentialsAsync(CancellationToken ct)
    {
        using (var scope = scopes.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<DaltanoDbContext>();
            var state = await GetOrCreateStateAsync(db, ct);
            // An installation that already has a secret answers without contacting the server.
            if (state.InstallationSecret is not null)
                return (state.InstallationId, state.InstallationSecret);
        }

        // No secret yet: ask the licensing server once, which creates one.
        await RefreshAsync(ct);

        using var again = scopes.CreateScope();
        var refreshed = await GetOrCreateStateAsync(again.ServiceProvider.GetRequiredService<DaltanoDbContext>(), ct);
        // If the refresh could not save a secret, this can still be null despite the
        // null-forgiving operator.
        return (refreshed.InstallationId, refreshed.InstallationSecret!);
    }
}
