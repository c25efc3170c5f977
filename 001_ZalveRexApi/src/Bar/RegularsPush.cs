using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Licensing;

namespace ZalveRex.Api.Bar;

/// <summary>
/// Refreshes the regulars' cards in the cloud each time someone's tabs change. Fed from the tab endpoints
/// over a channel; the feed also catches up on its own every few minutes. If the cloud can't be reached,
/// nothing happens and the card waits for the next change.
/// </summary>
public sealed class RegularsPush(
    IServiceScopeFactory scopes,
    QrOrdering qr,
    ILogger<RegularsPush> logger) : BackgroundService
{
    /// <summary>
    /// A null entry stands for every card; the channel is unbounded, so Changed and Everyone never
    /// drop a write.
    /// </summary>
    private readonly Channel<string?> _queue = Channel.CreateUnbounded<string?>();

    /// <summary>When we last looked for closed tabs.</summary>
    private DateTimeOffset _since = DateTimeOffset.UtcNow.AddDays(-1);

    /// <summary>Something about this code's tabs changed — worth refreshing their card at next chance.</summary>
    public void Changed(string code) => _queue.Writer.TryWrite(code);

    /// <summary>Something somewhere changed, and we don't know what — refresh every card.</summary>
    public void Everyone() => _queue.Writer.TryWrite(null);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await DatabaseStartup.WhenReadyAsync(stoppingToken);     // nothing to push while they're fixing the database

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                // After three quiet minutes the read is cancelled, and PushAsync still runs with
                // an empty set, so closed tabs get picked up anyway.
                wait.CancelAfter(TimeSpan.FromMinutes(3));       // heartbeat: catch up even when nobody tells us anything
                var codes = new HashSet<string>();
                var everyone = false;
                try
                {
                    var first = await _queue.Reader.ReadAsync(wait.Token);
                    if (first is null) everyone = true; else codes.Add(first);
                    // Everything queued in the meantime is folded into one pass, and the HashSet
                    // keeps each code to a single push.
                    while (_queue.Reader.TryRead(out var code))          // and whatever came since, in one listing
                        if (code is null) everyone = true; else codes.Add(code);
                }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested) { }

                // Only stopping the service ends the loop, since a timed-out wait falls through to
                // here.
                await PushAsync(codes, everyone, stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogDebug(ex, "Sending regulars' progress failed; trying again later");
                // A failed pass waits one minute before the loop starts again.
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
        }
    }

    private async Task PushAsync(HashSet<string> codes, bool everyone, CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DaltanoDbContext>();

        var now = DateTimeOffset.UtcNow;
        // A full refresh looks back 90 days and also counts tabs opened in that time, not only
        // closed ones.
        var since = everyone ? now.AddDays(-90) : _since;
        var changed = await db.BarTabs.AsNoTracking()
            .Where(t => t.RegularCode != null && (t.ClosedAt > since || (everyone && t.OpenedAt > since)))
            .Select(t => t.RegularCode!)
            .Distinct()
            .Take(2000)                                          // one listing can't be unbounded
            .ToListAsync(ct);
        codes.UnionWith(changed);
        // The window is set a minute back from the start, so a tab closed during the query
        // overlaps into the next pass.
        _since = now.AddMinutes(-1);                             // tabs closed while we were working show up next time

        foreach (var code in codes)
        {
            var status = await Regulars.StatusAsync(db, code, ct);
            var progress = new QrRegularProgress(
                [.. status.Rewards.Where(r => !r.Ready).Select(r => r.Text)],
                [.. status.Rewards.Where(r => r.Ready).Select(r => r.Name)]);
            var reply = await qr.CallAsync<QrRegularCode>(HttpMethod.Put, "qr/v1/pos/regulars/" + code, progress, ct);
            // The first error drops the rest of this pass, since _since has already moved on and
            // only a later change or full refresh brings them back.
            if (reply.Error is not null) return;                 // cloud unreachable — nothing to do, until the next change
        }
    }
}
