using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;
using ZalveRex.Api.Users;
using ZalveRex.Licensing;

namespace ZalveRex.Api.Bar;

/// <summary>
/// The bar's own memory of people — loyalty done in the simplest honest way
/// this book supports.
///
/// A regular is a short code (ACD34F) the bar writes on the tab; every later
/// visit by the same code adds to one running score, and crossing a line the
/// bar set ("free Mosi after 5 visits", "10% off after K50,000") marks a
/// reward ready. Rewards are never given out automatically: someone opens the
/// tab and taps the button, and that tap is recorded against them, with the
/// code written beside it.
///
/// The count is computed from the tabs themselves rather than stored: four
/// visits are four chits, paid lines are paid lines, and the day cut
/// (<see cref="NightOf"/>) is six in the morning local time, so "visits today"
/// means the night the person came, not the calendar day it ended on. The
/// database holds only the rewards themselves and the redemptions — no phone
/// numbers, no names, nothing to lose sleep over.
///
/// A reward item is rung as an ordinary round and then set to nothing: no
/// price and no happy hour, with the reward written on the line.
/// </summary>
public static class Regulars
{
    /// <summary>Twenty-five characters, so six of them is ~244 million codes
    /// — enough the answer never comes back the same. Ambiguous-looking
    /// glyphs are left out: the code is read out loud and scribbled.</summary>
    public const int CodeLength = 6;
    private const string Alphabet = "ACDEFGHJKMNPQRTUVWXY34679";

    public static void Configure(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Reward>(r =>
        {
            r.ToTable("bar_rewards");
            r.HasKey(x => x.Id);
            r.Property(x => x.Name).HasMaxLength(Reward.NameMaxLength).IsRequired();
            r.Property(x => x.Kind).HasConversion<string>().HasMaxLength(16);
            r.Property(x => x.Threshold).HasPrecision(18, 2);
        });
        modelBuilder.Entity<RewardRedemption>(r =>
        {
            r.ToTable("bar_reward_redemptions");
            r.HasKey(x => x.Id);
            r.Property(x => x.RegularCode).HasMaxLength(CodeLength).IsRequired();
            r.HasIndex(x => x.RegularCode);
        });
    }

    /// <summary>Uppercase, alphanumeric, six long — or null.</summary>
    public static string? Normalize(string? code)
    {
        if (code is null) return null;
        var s = new string(code.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        // Separators and case are ignored, so "acd-34f" becomes ACD34F. Any glyph outside the
        // alphabet, such as B or 0, makes the whole code null instead of being swapped.
        return s.Length == CodeLength && s.All(c => Alphabet.Contains(c)) ? s : null;
    }

    public static void Map(RouteGroupBuilder bar)
    {
        bar.MapGet("/rewards", GetRewardsAsync);
        bar.MapPost("/rewards", AddRewardAsync).RequireAuthorization("Admin");
        bar.MapDelete("/rewards/{id:guid}", RemoveRewardAsync).RequireAuthorization("Admin");

        bar.MapGet("/regulars/{code}", async (string code, DaltanoDbContext db, CancellationToken ct) =>
        {
            var normalized = Normalize(code);
            return normalized is null ? NotACode() : Results.Ok(await StatusAsync(db, normalized, ct));
        });

        bar.MapPost("/regulars/new", (QrOrdering q, CancellationToken ct) =>
            q.Answer(q.CallAsync<QrRegularCode>(HttpMethod.Post, "qr/v1/pos/regulars", new { }, ct)));

        bar.MapPut("/tabs/{id:guid}/regular", SetTabRegularAsync);
        bar.MapPost("/tabs/{id:guid}/rewards/{rewardId:guid}", GiveRewardAsync);
    }

    private static async Task<List<RewardResponse>> RewardsAsync(DaltanoDbContext db, CancellationToken ct)
    {
        // This ordering matches the one in StatusAsync, so the list and the progress come out in
        // the same order.
        var rewards = await db.Rewards.AsNoTracking().Where(r => r.IsActive)
            .OrderBy(r => r.Kind).ThenBy(r => r.Threshold).ToListAsync(ct);

        // The menu moves, the names follow: one lookup for every product a
        // reward points at, read fresh each time so an edit or a delete on
        // the menu shows up here at once.
        var ids = rewards.Select(r => r.ProductId).OfType<Guid>().ToList();
        // When no reward names a product, the ids are empty and so is the lookup. A product that
        // has been deleted leaves the name null.
        var names = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        return rewards.Select(r => new RewardResponse(
            r.Id, r.Name, r.Kind.ToString(), r.Threshold, r.ProductId,
            r.ProductId is { } id && names.TryGetValue(id, out var n) ? n : null, Rule(r))).ToList();
    }

    private static string Rule(Reward r) => r.Kind == RewardKind.Visits
        ? $"After {r.Threshold:0} visits: {r.Name}"
        : $"After K{r.Threshold:N0} spent: {r.Name}";

    private static async Task<IResult> GetRewardsAsync(DaltanoDbContext db, CancellationToken ct) =>
        Results.Ok(await RewardsAsync(db, ct));

    private static async Task<IResult> AddRewardAsync(
        SaveRewardRequest request, DaltanoDbContext db, RegularsPush push, CancellationToken ct)
    {
        var name = request.Name?.Trim();
        if (string.IsNullOrEmpty(name) || name.Length > Reward.NameMaxLength)
            return Invalid("name", "What do they get? For example: Free Mosi, or 10% off your bill.");
        // IsDefined rejects numeric strings such as "7", which TryParse would otherwise accept as
        // a kind.
        if (!Enum.TryParse<RewardKind>(request.Kind, ignoreCase: true, out var kind) ||
            !Enum.IsDefined(kind))
            return Invalid("kind", "Choose after so many visits, or after so much spent.");
        // A null threshold fails "is not > 0". Visit thresholds must be whole and no more than
        // 365. Every kind is capped at 1,000,000.
        if (request.Threshold is not > 0 || kind == RewardKind.Visits && (request.Threshold != Math.Floor(request.Threshold!.Value) || request.Threshold > 365) ||
            request.Threshold > 1000000)
            return Invalid("threshold", kind == RewardKind.Visits ? "How many visits? (1 to 365)" : "How much spent?");
        if (request.ProductId is { } productId &&
            !await db.Products.AnyAsync(p => p.Id == productId, ct))
            return Invalid("productId", "That item is no longer on the menu.");
        // Only active rewards count toward the limit of six, so removing one frees a slot.
        if (await db.Rewards.CountAsync(r => r.IsActive, ct) >= 6)
            return Invalid("name", "Keep it simple: six rewards at most. Remove one first.");

        db.Rewards.Add(new Reward
        {
            Id = Guid.CreateVersion7(),
            Name = name,
            Kind = kind,
            Threshold = request.Threshold!.Value,
            ProductId = request.ProductId,
            CreatedAt = DateTimeOffset.UtcNow,
        });
        await db.SaveChangesAsync(ct);
        push.Everyone();
        return Results.Ok(await RewardsAsync(db, ct));
    }

    private static async Task<IResult> RemoveRewardAsync(
        Guid id, DaltanoDbContext db, RegularsPush push, CancellationToken ct)
    {
        // Removal only deactivates the reward, so past redemptions still point at it. An unknown
        // id changes nothing and still returns the list.
        await db.Rewards.Where(r => r.Id == id).ExecuteUpdateAsync(u => u.SetProperty(r => r.IsActive, false), ct);
        push.Everyone();
        return Results.Ok(await RewardsAsync(db, ct));
    }

    public static async Task<RegularResponse> StatusAsync(DaltanoDbContext db, string code, CancellationToken ct)
    {
        // A visit is a tab with this code that was not left unpaid and has
        // at least one paid line; several tabs on one night count once.
        var tabs = await db.BarTabs.AsNoTracking()
            .Where(t => t.RegularCode == code && t.LeftUnpaidAt == null)
            .Select(t => new { t.OpenedAt, PaidLines = t.Lines.Count(l => l.Status == TabLineStatus.Paid), Paid = t.Lines.Where(l => l.Status == TabLineStatus.Paid).Sum(l => l.Quantity * l.UnitPrice) })
            .ToListAsync(ct);
        // Tabs with no paid lines are dropped. Opening a tab alone does not earn a visit.
        var visits = tabs.Where(t => t.PaidLines > 0).ToList();

        var redemptions = await db.RewardRedemptions.AsNoTracking().Where(g => g.RegularCode == code).ToListAsync(ct);

        var active = await db.Rewards.AsNoTracking().Where(r => r.IsActive)
            .OrderBy(r => r.Kind).ThenBy(r => r.Threshold).ToListAsync(ct);

        var rewards = new List<RewardStatus>();
        foreach (var reward in active)
        {
            // Only redemptions of this reward reset its count. Giving one reward leaves the
            // progress toward the others as it was.
            var last = redemptions.Where(g => g.RewardId == reward.Id).Select(g => (DateTimeOffset?)g.GivenAt).Max();
            // A code that has never had this reward counts every visit it has, from its first tab
            // onward.
            var since = last ?? DateTimeOffset.MinValue;
            var progress = reward.Kind == RewardKind.Visits
                ? visits.Where(t => t.OpenedAt > since).Select(t => NightOf(t.OpenedAt)).Distinct().Count()
                : visits.Where(t => t.OpenedAt > since).Sum(t => t.Paid);
            var ready = progress >= reward.Threshold;
            var text = ready ? $"Ready: {reward.Name}"
                : reward.Kind == RewardKind.Visits
                    ? $"{progress:0} of {reward.Threshold:0} visits to {reward.Name}"
                    : $"K{progress:N0} of K{reward.Threshold:N0} to {reward.Name}";
            rewards.Add(new RewardStatus(reward.Id, reward.Name, reward.Kind.ToString(), reward.Threshold, progress, ready, text));
        }

        // These totals cover all time and are never reset by redemptions.
        var visitCount = visits.Select(t => NightOf(t.OpenedAt)).Distinct().Count();
        var spent = visits.Sum(t => t.Paid);
        return new RegularResponse(code, visitCount, spent,
            visits.Count == 0 ? null : visits.Min(t => t.OpenedAt),
            visits.Count == 0 ? null : visits.Max(t => t.OpenedAt),
            redemptions.Count, rewards);
    }

    /// <summary>An empty code takes the regular off the tab.</summary>
    private static async Task<IResult> SetTabRegularAsync(
        Guid id, SetRegularRequest request, HttpContext http, DaltanoDbContext db, RegularsPush push, CancellationToken ct)
    {
        // A tab the caller may not use is reported as not found, the same as a tab that does not
        // exist.
        if (await db.BarTabs.FirstOrDefaultAsync(t => t.Id == id, ct) is not { } tab || !BarEndpoints.MayUse(http, tab))
            return Results.NotFound(new { Error = "Tab not found." });

        if (string.IsNullOrWhiteSpace(request.Code))
        {
            // Clearing the code sends no push, unlike setting one.
            tab.RegularCode = null;
            await db.SaveChangesAsync(ct);
            return Results.Ok(new { removed = true });
        }

        var code = Normalize(request.Code);
        if (code is null) return NotACode();

        tab.RegularCode = code;
        await db.SaveChangesAsync(ct);
        push.Changed(code);
        return Results.Ok(await StatusAsync(db, code, ct));
    }

    /// <summary>Audited, repeatable, and explicit — never a side effect of
    /// anything else happening on the tab.</summary>
    private static async Task<IResult> GiveRewardAsync(
        Guid id, Guid rewardId, HttpContext http, DaltanoDbContext db,
        BarPricing pricing, RegularsPush push, CancellationToken ct)
    {
        var tab = await db.BarTabs.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id, ct);
        if (tab is null || !BarEndpoints.MayUse(http, tab)) return Results.NotFound(new { Error = "Tab not found." });
        // Rewards go only on open tabs, because a round cannot be added to a closed tab.
        if (tab.Status != TabStatus.Open) return Results.Conflict(new { Error = "Open the tab again first." });
        if (tab.RegularCode is not { } code) return Results.Conflict(new { Error = "This tab has no bar code." });
        if (await db.Rewards.AsNoTracking().FirstOrDefaultAsync(r => r.Id == rewardId && r.IsActive, ct) is not { } reward)
            return Results.NotFound(new { Error = "That reward was removed." });

        // Enforced against the live code, not the chit on the screen: tapping
        // the wrong tile must not put a free round on somebody else's tab.
        var status = (await StatusAsync(db, code, ct)).Rewards.FirstOrDefault(r => r.RewardId == rewardId);
        // Status is null when the reward is not among the active ones StatusAsync read, so that is
        // refused the same way as not ready.
        if (status is null || !status.Ready) return Results.Conflict(new { Error = $"Not ready yet: {status?.Text ?? reward.Name}." });

        if (reward.ProductId is { } productId)
        {
            // One round of one item, rung the ordinary way, then its lines
            // are made free and carry the reward and the code.
            var note = Cut($"Reward: {reward.Name}; bar code {code}");
            // The round goes through the normal path, so the tab rules and the kitchen flow apply
            // to it as they would to any other round.
            var added = await BarEndpoints.AddRoundAsync(id,
                new AddRoundRequest([new RoundLineRequest(productId, 1, note, null, null)]),
                http, db, pricing, ct);
            // Any failure from ringing the round is passed back unchanged, and no redemption is
            // recorded.
            if (added is not Ok<RoundResponse> { Value: { } round })
                return added;

            var lineIds = round.Lines.Select(l => l.Id).ToList();
            // ExecuteUpdate writes straight to the database outside the change tracker. The price
            // is zeroed here, before the redemption is saved below.
            await db.BarTabLines.Where(l => lineIds.Contains(l.Id)).ExecuteUpdateAsync(u => u
                .SetProperty(l => l.UnitPrice, 0m)
                .SetProperty(l => l.IsHappyHour, false)
                .SetProperty(l => l.Note, note), ct);
        }

        // A redemption is recorded even for rewards with no product, such as a discount, which
        // staff apply by hand.
        db.RewardRedemptions.Add(new RewardRedemption
        {
            Id = Guid.CreateVersion7(),
            RewardId = rewardId,
            RegularCode = code,
            TabId = id,
            UserId = CurrentUser.Id(http),
            GivenAt = DateTimeOffset.UtcNow,
        });
        await db.SaveChangesAsync(ct);
        push.Changed(code);
        return Results.Ok(await StatusAsync(db, code, ct));
    }

    /// <summary>
    /// The note is cut to 200 characters.
    /// </summary>
    private static string Cut(string s) => s.Length <= BarTabLine.NoteMaxLength ? s : s[..BarTabLine.NoteMaxLength];

    private static IResult NotACode() =>
        Results.BadRequest(new { Error = $"A bar code is {CodeLength} letters and digits, like ACD34F." });

    private static IResult Invalid(string field, string message) =>
        Results.ValidationProblem(new Dictionary<string, string[]> { [field] = [message] });

    /// <summary>The bar's day starts at six in the morning local time, so a
    /// night out that runs past midnight counts as the evening it began.</summary>
    internal static DateTime NightOf(DateTimeOffset at) => at.ToLocalTime().AddHours(-6).Date;
}
