using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace ZalveRex.Api.Data;

/// <summary>
/// Brings the database to the schema this service expects, then lets requests in.
///
/// Until the database is reachable and migrated, the service reports itself as not ready
/// and keeps retrying: quickly while the database isn't answering, once a minute when the
/// update itself failed.
/// </summary>
public static class DatabaseStartup
{
    /// <summary>
    /// Continuations run asynchronously so requests waiting in WhenReadyAsync don't resume on this
    /// startup loop's thread when TrySetResult is called.
    /// </summary>
    private static readonly TaskCompletionSource Ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static string _message = "ZalveRex is starting. Try again in a moment.";
    /// <summary>
    /// Volatile because maintenance mode can be switched from other threads while requests read
    /// IsReady and Message.
    /// </summary>
    private static volatile string? _maintenance;

    /// <summary>True once the database is reachable and this service's schema is applied.</summary>
    public static bool IsReady => Ready.Task.IsCompleted && _maintenance is null;

    /// <summary>
    /// The maintenance message while in maintenance mode, otherwise the current startup message.
    /// </summary>
    public static string Message
    {
        get => _maintenance ?? _message;
        private set => _message = value;
    }

    /// <summary>
    /// Enters maintenance mode: the service reports not ready and <see cref="Message"/>
    /// returns <paramref name="message"/>.
    /// </summary>
    public static void EnterMaintenance(string message) => _maintenance = message;

    /// <summary>Clears maintenance mode. Readiness returns to database-driven only.</summary>
    public static void LeaveMaintenance() => _maintenance = null;

    /// <summary>Completes when the database is ready, or <paramref name="ct"/> is cancelled.</summary>
    public static Task WhenReadyAsync(CancellationToken ct) => Ready.Task.WaitAsync(ct);

    public static async Task RunAsync(
        IServiceProvider services,
        ILogger logger,
        bool migrate,
        CancellationToken ct)
    {
        for (var attempt = 1; !ct.IsCancellationRequested; attempt++)
        {
            try
            {
                // A new scope and context on every attempt, so a context left broken by a failed
                // attempt is never reused.
                using var scope = services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<DaltanoDbContext>();

                if (migrate)
                {
                    var pending = (await db.Database.GetPendingMigrationsAsync(ct)).ToList();
                    if (pending.Count > 0)
                    {
                        Message = "ZalveRex is updating its database. This can take a few " +
                                  "minutes on the first start; try again shortly.";
                        logger.LogInformation(
                            "Applying database updates: {Migrations}", string.Join(", ", pending));
                        // Allow the update to take as long as it takes.
                        db.Database.SetCommandTimeout(TimeSpan.FromMinutes(10));
                        await db.Database.MigrateAsync(ct);
                    }
                }

                // Runs on every attempt, even when migrate is false. A failure here that isn't a
                // connection problem takes the one-minute path.
                await Users.StaffAccess.EnsureAsync(db, ct);

                // Cleared once ready. Message still returns the maintenance text while maintenance
                // mode is on.
                Message = "";
                Ready.TrySetResult();
                logger.LogInformation("Database ready (attempt {Attempt})", attempt);
                break;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && IsNotReachable(ex))
            {
                // Postgres isn't up yet, or is restarting. Expected on a new site.
                Message = "ZalveRex is waiting for its database to start. Try again in a moment.";
                logger.LogWarning(
                    "Database not reachable yet (attempt {Attempt}): {Error}", attempt, ex.Message);
                // Back-off grows by five seconds per attempt and caps at thirty: attempt 1 waits 5
                // s, attempt 3 waits 15 s, attempt 6 and later wait 30 s. The count includes
                // failed updates too.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(5 * attempt, 30)), ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Reachable but the schema didn't come to. Stay down and say so.
                Message = "ZalveRex couldn't update its database. Restart the computer; if it "
                        + "keeps happening, send C:\\ProgramData\\Daltano\\logs to Daltano.";
                logger.LogCritical(ex, "Database update failed (attempt {Attempt})", attempt);
                // When ct is cancelled, either delay throws OperationCanceledException out of
                // RunAsync, because both catch filters skip cancellation.
                await Task.Delay(TimeSpan.FromMinutes(1), ct);
            }
        }
    }

    /// <summary>
    /// True when the failure is "the database isn't there / isn't answering" as opposed
    /// to "it is there and said no". The first keeps retrying quickly; the second waits longer.
    /// </summary>
    private static bool IsNotReachable(Exception ex)
    {
        // Walks the whole inner-exception chain, since Entity Framework can wrap the Npgsql or
        // socket error rather than throw it directly.
        for (var e = ex; e is not null; e = e.InnerException)
        {
            if (e is NpgsqlException { IsTransient: true } or TimeoutException or System.Net.Sockets.SocketException)
                return true;

            // 57P03 cannot_connect_now - up but refusing connections
            if (e is PostgresException { SqlState: "57P03" })
                return true;
        }

        return false;
    }
}
