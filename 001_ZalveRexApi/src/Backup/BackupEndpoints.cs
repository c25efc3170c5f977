using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting.WindowsServices;
using Npgsql;
using ZalveRex.Api.Business;
using ZalveRex.Api.Data;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Backup;

/// <summary>
/// Making, checking and restoring ZalveRex backups, from the desktop app's backup card.
///
/// Backups run the PostgreSQL tools - pg_dump makes one, pg_restore reads one.
///
/// "Check" restores the chosen file into a throwaway database, brings it up to this
/// version and reads what's in it - the business name, the licence, how much is in it -
/// without touching anything.
///
/// Restoring then does one of two things. With groups chosen, it adds those groups from
/// the checked backup to this computer's data, after backing up this computer's data
/// first. Without, it puts the whole database back exactly as the backup was made: the
/// current database is kept under a dated name, the checked copy takes its place, and
/// the service starts again.
/// </summary>
public static class BackupEndpoints
{
    /// <summary>
    /// How many days of backups are kept; shown on the backup card.
    /// </summary>
    public const int KeptDays = 30;

    public static IEndpointRouteBuilder MapBackupEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/backup")
            // Only from this computer - everything here means changing the main
            // computer's database.
            .AllowAnonymous()
            .AddEndpointFilter(async (context, next) =>
            {
                if (!IsLocal(context.HttpContext))
                {
                    return Results.Json(new { error = "Backups are made and restored on the main computer itself." }, statusCode: 403);
                }
                return await next(context);
            });

        group.MapGet("", GetAsync);
        group.MapGet("/job", (BackupJobs jobs) => Results.Ok(jobs.Current));
        group.MapPost("/now", BackupNowAsync);
        group.MapPost("/check", CheckAsync);
        group.MapPost("/restore", RestoreAsync);
        return app;
    }

    /// <summary>
    /// A request that got here through the shop's internet address comes from outside -
    /// the tunnel and the reverse proxy both forward the caller's address in their own
    /// headers (<c>CF-Connecting-IP</c>, <c>X-Original-For</c>, <c>X-Forwarded-For</c>).
    /// Any of those headers is the tell; otherwise the caller must be this computer.
    /// </summary>
    private static bool IsLocal(HttpContext http)
    {
        var headers = http.Request.Headers;
        // Any one of these headers marks the request as external, even when it arrives on loopback
        // through the tunnel or proxy.
        if (headers.ContainsKey("CF-Connecting-IP")
            || headers.ContainsKey("X-Original-For")
            || headers.ContainsKey("X-Forwarded-For"))
        {
            return false;
        }
        var from = http.Connection.RemoteIpAddress;
        // A connection with no remote address, such as an in-process test server, is not treated
        // as local.
        return from is not null && System.Net.IPAddress.IsLoopback(from);
    }

    /// <summary>
    /// Making, checking and restoring backups is an administrator's job.
    /// </summary>
    private static async Task<IResult?> RefuseAsync(HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        if (CurrentUser.IsAdmin(http))
        {
            return null;
        }
        // No business set up yet is the first-run state: there's no administrator to ask.
        var hasUsers = await db.BusinessSettings.AnyAsync(ct);
        // On first run this returns null, so anyone who passes the local check may back up or
        // restore.
        return hasUsers ? Results.Json(new { error = "Only an administrator can make or restore backups." }, statusCode: 403) : null;
    }

    /// <summary>
    /// What the backup card shows: backing up or restoring here at all, where the copies
    /// go, and what the last one was.
    /// </summary>
    private static async Task<IResult> GetAsync(HttpContext http, DaltanoDbContext db, PgTools pg, BackupJobs jobs, CancellationToken ct)
    {
        if (await RefuseAsync(http, db, ct) is { } refused)
        {
            return refused;
        }

        DateTimeOffset? last = null;
        try
        {
            if (new DirectoryInfo(PgTools.BackupsDir).Exists)
            {
                // Max over an empty list gives null, so "last" stays null when there are no
                // backups yet. A folder that can't be read leaves it null too.
                last = new DirectoryInfo(PgTools.BackupsDir).GetFiles("zalverex-*.dump")
                    .Select(f => (DateTimeOffset?)f.LastWriteTime).Max();
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        return Results.Ok(new BackupStatusResponse(
            pg.Bin is not null, pg.CanRestore, pg.Problem, last, PgTools.BackupsDir, KeptDays, jobs.Current,
            BackupMerge.Groups));
    }

    /// <summary>
    /// Makes a backup now - into the automatic folder, and then anywhere the cashier
    /// named, if anywhere. It runs in the background; the card polls the job.
    /// </summary>
    private static async Task<IResult> BackupNowAsync(BackupNowRequest request, HttpContext http, DaltanoDbContext db, PgTools pg, BackupJobs jobs, ILoggerFactory logs, CancellationToken ct)
    {
        if (await RefuseAsync(http, db, ct) is { } refused)
        {
            return refused;
        }
        if (pg.Bin is null)
        {
            return Problem(pg.Problem!);
        }
        // Only one job runs at a time. TryStart refuses while another is running, and the caller
        // gets a 409 Conflict.
        if (!jobs.TryStart("Backup", "Making the backup…"))
        {
            return Busy();
        }

        // Blank means "only the automatic folder". The path is trimmed so stray spaces from the
        // card don't become part of it.
        var saveTo = string.IsNullOrWhiteSpace(request.SaveTo) ? null : request.SaveTo.Trim();
        var log = logs.CreateLogger("Backup");
        _ = Task.Run(async () =>
        {
            try
            {
                Directory.CreateDirectory(PgTools.BackupsDir);
                // This name has to match the "zalverex-*.dump" pattern GetAsync lists and the
                // layout MadeAt parses.
                var name = $"zalverex-{DateTime.Now:yyyyMMdd-HHmmss}.dump";
                var file = Path.Combine(PgTools.BackupsDir, name);

                var app = pg.App;
                var (exit, errors) = await pg.RunAsync("pg_dump",
                [
                    "-h", app.Host,
                    "-p", app.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "-U", app.Username,
                    "-F", "c", // custom format: compressed, and what pg_restore reads
                    "-f", file,
                    app.Database,
                ], app.Password ?? "", CancellationToken.None);
                if (exit != 0)
                {
                    log.LogError("pg_dump failed: {Errors}", errors);
                    jobs.Failed("The backup failed: " + Short(errors));
                    return;
                }

                var inside = file;
                if (saveTo is not null)
                {
                    // If an existing folder is named, the copy goes into it under the same file
                    // name. Anything else is taken as the full path of the file, and an existing
                    // file there is overwritten.
                    inside = Directory.Exists(saveTo) ? Path.Combine(saveTo, name) : saveTo;
                    File.Copy(file, inside, overwrite: true);
                }
                jobs.Done(saveTo is null ? "Backup made." : "Backup saved to " + inside, inside, summary: null);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Backup failed");
                jobs.Failed("The backup couldn't be saved there: " + ex.Message);
            }
        });

        return Results.Accepted("/backup/job", jobs.Current);
    }

    /// <summary>
    /// Reads a backup without changing anything - into a throwaway database, brought up
    /// to this version, and read - and says what's in it.
    /// </summary>
    private static async Task<IResult> CheckAsync(BackupCheckRequest request, HttpContext http, DaltanoDbContext db, PgTools pg, BackupJobs jobs, ILoggerFactory logs, CancellationToken ct)
    {
        if (await RefuseAsync(http, db, ct) is { } refused)
        {
            return refused;
        }
        if (!pg.CanRestore)
        {
            return Problem(pg.Problem ?? "Restoring isn't possible on this computer.");
        }
        // Surrounding quotes are removed because a path copied from the file explorer usually
        // comes with them.
        var file = (request.File ?? "").Trim().Trim('"');
        if (file.Length == 0 || !File.Exists(file))
        {
            return Problem("Choose the backup file (.dump).");
        }
        if (!jobs.TryStart("Check", "Reading the backup… This can take a few minutes for a big shop."))
        {
            return Busy();
        }

        var log = logs.CreateLogger("Backup");
        _ = Task.Run(async () =>
        {
            try
            {
                var restoreDb = pg.App.Database + "_restore";
                await using (var super = await pg.OpenSuperAsync())
                {
                    // Any earlier scratch copy is dropped with FORCE, which also ends sessions
                    // still connected to it. Check always starts from an empty database.
                    await Exec(super, $"DROP DATABASE IF EXISTS {Q(restoreDb)} WITH (FORCE)");
                    await Exec(super, $"CREATE DATABASE {Q(restoreDb)} OWNER {Q(pg.App.Username)}");
                }

                var app = pg.App;
                var (exit, errors) = await pg.RunAsync("pg_restore",
                [
                    "-h", app.Host,
                    "-p", app.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "-U", app.Username,
                    "-d", restoreDb,
                    "--no-owner", "--no-privileges", // someone else's database owns the objects
                    "--single-transaction", "--exit-on-error", // either all of it or none
                    file,
                ], app.Password ?? "", CancellationToken.None);
                if (exit != 0)
                {
                    log.LogError("pg_restore into {Database} failed: {Errors}", restoreDb, errors);
                    jobs.Failed("This file can't be restored. Is it a ZalveRex backup (.dump)? " + Short(errors));
                    return;
                }

                // The backup may be an older version of the software: bring its copy of
                // the database up to date too, so the merge, and counting what's in it,
                // see today's tables and not an old backup's.
                jobs.Progress("Bringing the backup up to this version…");
                var restoreBuilder = new NpgsqlConnectionStringBuilder(pg.App.ConnectionString)
                {
                    Database = restoreDb,
                    Pooling = false,
                };
                var restoreOptions = new DbContextOptionsBuilder<DaltanoDbContext>()
                    .UseNpgsql(restoreBuilder.ConnectionString)
                    .Options;
                await using (var restored = new DaltanoDbContext(restoreOptions))
                {
                    await restored.Database.MigrateAsync();
                }

                var summary = await SummaryAsync(pg, restoreDb, file);
                // If neither the business name nor the product count could be read, the tables
                // this software expects aren't there. The file restored, but it isn't this
                // program's data.
                if (summary.BusinessName is null && summary.Products is null)
                {
                    jobs.Failed("This file isn't a ZalveRex backup.");
                    return;
                }
                jobs.Done("Check what's in the backup, then restore it.", file, summary);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Reading backup {File} failed", file);
                jobs.Failed("The backup couldn't be read: " + ex.Message);
            }
        });

        return Results.Accepted("/backup/job", jobs.Current);
    }

    /// <summary>
    /// Puts the checked backup back. It needs a fresh check of the file and, when a
    /// shop's already set up, an administrator's user name and password. With groups
    /// chosen it adds those groups; otherwise the whole database is swapped for the
    /// checked one and the service starts again. Either way the job is started and this
    /// returns straight away, so the card goes on polling.
    /// </summary>
    private static async Task<IResult> RestoreAsync(BackupRestoreRequest request, HttpContext http, DaltanoDbContext db, PgTools pg, BackupJobs jobs, IHostApplicationLifetime lifetime, ILoggerFactory logs, CancellationToken ct)
    {
        if (await RefuseAsync(http, db, ct) is { } refused)
        {
            return refused;
        }
        var checkedJob = jobs.Current;
        // Only the current job counts. Any job started after the check, such as a backup, replaces
        // it, and then the file has to be checked again before it can be restored.
        if (checkedJob is not { Kind: "Check", State: "Done", Summary: not null })
        {
            return Problem("Choose the backup first; it's checked before anything changes.");
        }

        // On a shop that's already set up, an administrator confirms. On a new
        // till there's no administrator yet to ask.
        if (await db.BusinessSettings.AnyAsync(ct)
            && await CheckAdminAsync(db, request.Username, request.Password, ct) is { } adminFail)
        {
            return Problem(adminFail);
        }

        // Chosen groups, added rather than the whole database being put back.
        var groups = request.Groups is { Count: > 0 } asked ? BackupMerge.WithRequired(asked) : [];
        if (groups.Count > 0)
        {
            return StartMerge(groups, checkedJob.Summary!, pg, jobs, logs.CreateLogger("Backup"));
        }

        if (!jobs.TryStart("Restore", "Restoring the backup… ZalveRex starts again by itself."))
        {
            return Busy();
        }

        var log = logs.CreateLogger("Backup");
        var summary = checkedJob.Summary!;
        _ = Task.Run(async () =>
        {
            var name = pg.App.Database;
            var restoreDb = name + "_restore";
            // The stamp uses the same fixed-width year-to-second layout as the dump names, so
            // sorting these names as text puts them in time order. The pruning query below depends
            // on that.
            var before = $"{name}_before_{DateTime.Now:yyyyMMdd_HHmmss}";

            // Holding off the database startup the whole time, so nothing else works on
            // the database while it's swapped.
            DatabaseStartup.EnterMaintenance("ZalveRex is restoring a backup. It starts again in a minute or two.");
            try
            {
                await using (var super = await pg.OpenSuperAsync())
                {
                    // Connections are refused first, so nothing can reconnect between ending the
                    // sessions and the renames. PostgreSQL won't rename a database that has
                    // sessions open on it.
                    await Exec(super, $"ALTER DATABASE {Q(name)} ALLOW_CONNECTIONS false");
                    await using (var end = new NpgsqlCommand(
                        "SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = @d AND pid <> pg_backend_pid()", super))
                    {
                        end.Parameters.AddWithValue("d", name);
                        await end.ExecuteNonQueryAsync();
                    }
                    // Pooled connections to the old database are cut too, otherwise the renames
                    // below wait for them.
                    NpgsqlConnection.ClearAllPools();

                    // Two renames, and they're the whole job.
                    try
                    {
                        // This rename is the first change the restore makes. If it fails, the
                        // current database is still under its own name, so letting connections
                        // back in is enough to undo everything so far.
                        await Exec(super, $"ALTER DATABASE {Q(name)} RENAME TO {Q(before)}");
                    }
                    catch
                    {
                        await Exec(super, $"ALTER DATABASE {Q(name)} ALLOW_CONNECTIONS true");
                        throw;
                    }
                    try
                    {
                        // If this rename fails, the current database has already been moved to the
                        // dated name and the main name is free. Renaming it back and reopening it
                        // leaves things as they were, which is what the "nothing was changed"
                        // message in the catch below relies on.
                        await Exec(super, $"ALTER DATABASE {Q(restoreDb)} RENAME TO {Q(name)}");
                    }
                    catch
                    {
                        // Put the database back the way it was.
                        await Exec(super, $"ALTER DATABASE {Q(before)} RENAME TO {Q(name)}");
                        await Exec(super, $"ALTER DATABASE {Q(name)} ALLOW_CONNECTIONS true");
                        throw;
                    }

                    // Only the three newest earlier databases are kept: older ones are dropped.
                    await using var old = new NpgsqlCommand(
                        "SELECT datname FROM pg_database WHERE datname LIKE @p ORDER BY datname DESC OFFSET 3", super);
                    // The underscores are escaped because in LIKE a bare "_" matches any one
                    // character. The dated names sort by text in time order, since the stamp runs
                    // from year to second with fixed widths. That makes descending order
                    // newest-first, and OFFSET 3 skips the three newest.
                    old.Parameters.AddWithValue("p", name + @"\_before\_%");
                    var drop = new List<string>();
                    await using (var reader = await old.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            drop.Add(reader.GetString(0));
                        }
                    }
                    foreach (var oldDb in drop)
                    {
                        await Exec(super, $"DROP DATABASE IF EXISTS {Q(oldDb)} WITH (FORCE)");
                    }
                }

                log.LogWarning("Restored {File} ({Business}); the previous database is kept as {Before}",
                    summary.FileName, summary.BusinessName, before);
                jobs.Done("Restored. ZalveRex is starting again…", summary.FileName, summary);

                Restart(lifetime, log);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Restore failed");
                // On success the maintenance hold isn't lifted here. Restart either lifts it
                // (outside a service) or the process stops. On failure it has to be lifted, or the
                // service stays held off.
                DatabaseStartup.LeaveMaintenance();
                jobs.Failed("The restore failed and nothing was changed: " + ex.Message);
            }
        });

        return Results.Accepted("/backup/job", jobs.Current);
    }

    /// <summary>
    /// Adds the chosen groups from the checked backup to this computer's data, in the
    /// background - backing up the data as it is first, so it's always undoable.
    /// </summary>
    private static IResult StartMerge(IReadOnlyList<string> groups, BackupSummary summary, PgTools pg, BackupJobs jobs, ILogger log)
    {
        if (!jobs.TryStart("Merge", "Making a backup of this computer first…"))
        {
            return Busy();
        }

        _ = Task.Run(async () =>
        {
            // Everything below writes to the database: hold the database startup off for it
            // (and for the dump) until the merge has finished.
            DatabaseStartup.EnterMaintenance("ZalveRex is adding data from a backup. It's ready again in a moment.");
            try
            {
                // This dump is written before any merge writes. If it fails the job stops here, so
                // there is never a merge without a copy of the data as it was.
                Directory.CreateDirectory(PgTools.BackupsDir);
                var before = Path.Combine(PgTools.BackupsDir, $"before-adding-{DateTime.Now:yyyyMMdd-HHmmss}.dump");
                var app = pg.App;
                var (exit, errors) = await pg.RunAsync("pg_dump",
                [
                    "-h", app.Host,
                    "-p", app.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "-U", app.Username,
                    "-F", "c",
                    "-f", before,
                    app.Database,
                ], app.Password ?? "", CancellationToken.None);
                if (exit != 0)
                {
                    log.LogError("pg_dump before adding failed: {Errors}", errors);
                    jobs.Failed("This computer's data couldn't be backed up first, so nothing was added. " + Short(errors));
                    return;
                }

                jobs.Progress("Adding the chosen data…");
                // Fresh connections rather than pooled ones: one to this computer's data,
                // one to the checked backup.
                await using var live = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(app.ConnectionString) { Pooling = false }.ConnectionString);
                await using var source = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(app.ConnectionString) { Database = app.Database + "_restore", Pooling = false }.ConnectionString);
                await live.OpenAsync();
                await source.OpenAsync();
                var result = await BackupMerge.RunAsync(live, source, groups, log);

                log.LogWarning("Added {Groups} from {File}: {Result}", string.Join(", ", groups), summary.FileName, result);
                jobs.Done(result + " This computer's data from before is in " + before + ".", summary.FileName, summary);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Adding from a backup failed");
                jobs.Failed("Nothing was added: " + ex.Message);
            }
            finally
            {
                // The maintenance hold is lifted whatever happened, including the early return
                // after a failed dump.
                DatabaseStartup.LeaveMaintenance();
            }
        });

        return Results.Accepted("/backup/job", jobs.Current);
    }

    /// <summary>
    /// Brings everything back up again after the restore. Under the Windows service a
    /// command is arranged that starts the service again a few seconds later, and the
    /// program stops; anywhere else (a dev run) there's no service to restart, so it
    /// just carries on.
    /// </summary>
    private static void Restart(IHostApplicationLifetime lifetime, ILogger log)
    {
        if (!WindowsServiceHelpers.IsWindowsService())
        {
            DatabaseStartup.LeaveMaintenance();
            log.LogWarning("Restored while not running as a service: restart the server to read everything again.");
            return;
        }
        try
        {
            // Pinging loopback six times waits about five seconds, roughly one second per ping
            // after the first. That gives this process time to stop before sc.exe starts the
            // service again.
            var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c ping -n 6 127.0.0.1 >nul & sc.exe start ZalveRexApi")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Could not arrange the restart; the start check or the tray icon starts it again");
        }
        _ = Task.Run(async () =>
        {
            // The short delay lets the card's next poll see the "Restored" state before the
            // service goes down.
            await Task.Delay(TimeSpan.FromSeconds(2));
            lifetime.StopApplication();
        });
    }

    /// <summary>
    /// Null when the user is an active administrator and their password is right;
    /// otherwise the reason why not. The same wrong-password count and lock as signing
    /// in applies.
    /// </summary>
    private static async Task<string?> CheckAdminAsync(DaltanoDbContext db, string? username, string? password, CancellationToken ct)
    {
        // User names are compared lower-cased and trimmed, so the stored names are expected in
        // that form.
        var name = (username ?? "").Trim().ToLowerInvariant();
        if (name.Length == 0 || string.IsNullOrEmpty(password))
        {
            return "An administrator must confirm: enter their user name and password.";
        }
        var user = await db.Users.FirstOrDefaultAsync(u => u.Username == name, ct);
        var now = DateTimeOffset.UtcNow;
        if (user is null)
        {
            // An unknown user still costs one hash check, so the response time doesn't reveal
            // which user names exist.
            PasswordHasher.Verify(password, PasswordHasher.Hash("not-a-user")); // take as long as a wrong password does
            return "Wrong user name or password.";
        }
        if (user.LockedUntil is { } lockedUntil && lockedUntil > now)
        {
            return "Too many wrong passwords for this user. Try again later.";
        }
        if (!PasswordHasher.Verify(password, user.PasswordHash))
        {
            user.FailedLogins++;
            // The fifth wrong password in a row locks the user for 15 minutes and resets the
            // count, so the next five tries are counted afresh once the lock ends.
            if (user.FailedLogins >= 5)
            {
                user.LockedUntil = now.AddMinutes(15);
                user.FailedLogins = 0;
            }
            await db.SaveChangesAsync(ct);
            return "Wrong user name or password.";
        }
        // Role and active state are checked only after the password. A wrong password for a
        // non-administrator still counts towards the lock.
        if (!user.IsActive || user.Role != UserRole.Admin)
        {
            return "Only an administrator can restore a backup.";
        }
        return null;
    }

    /// <summary>
    /// What's in a backup database: its business and licence, its last sale, and how
    /// many products, customers and users.
    /// </summary>
    private static async Task<BackupSummary> SummaryAsync(PgTools pg, string database, string file)
    {
        var builder = new NpgsqlConnectionStringBuilder(pg.App.ConnectionString) { Database = database, Pooling = false };
        await using var conn = new NpgsqlConnection(builder.ConnectionString);
        await conn.OpenAsync();

        async Task<T?> Scalar<T>(string sql)
        {
            try
            {
                await using var cmd = new NpgsqlCommand(sql, conn);
                var value = await cmd.ExecuteScalarAsync();
                // For long?, the value is converted to the underlying long, because count(*) comes
                // back as bigint. SQL NULL and a missing row both give default, which is null
                // here.
                return value is null or DBNull ? default : (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (PostgresException)
            {
                // An old or foreign backup may lack a table or column. That part of the summary
                // becomes null instead of failing the check.
                return default; // this file's database has no such table
            }
        }

        var businessName = await Scalar<string>("SELECT \"BusinessName\" FROM business_settings LIMIT 1");
        DateTimeOffset? lastSale = null;
        try
        {
            await using var cmd = new NpgsqlCommand("SELECT max(\"CreatedAt\") FROM sales", conn);
            lastSale = await cmd.ExecuteScalarAsync() switch
            {
                DateTime utc => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)),
                DateTimeOffset at => at,
                _ => null,
            };
        }
        catch (PostgresException)
        {
            // this file's database has no sales table
        }
        // If the "IsSample" column is missing, the first query throws and yields null, so all
        // products are counted instead.
        var products = await Scalar<long?>("SELECT count(*) FROM products WHERE NOT \"IsSample\"") ?? await Scalar<long?>("SELECT count(*) FROM products");
        var customers = await Scalar<long?>("SELECT count(*) FROM customers");
        var users = await Scalar<long?>("SELECT count(*) FROM users");
        var licenceKey = await Scalar<string>("SELECT \"LicenceKey\" FROM licence_state LIMIT 1");
        var licenceText = await Scalar<string>("SELECT \"LicenceText\" FROM licence_state LIMIT 1");
        var editionName = string.IsNullOrWhiteSpace(licenceKey)
            ? (string.IsNullOrWhiteSpace(licenceText) ? "Trial" : "Licensed")
            : "Licence key …" + licenceKey[^Math.Min(4, licenceKey.Length)..];

        return new BackupSummary(Path.GetFileName(file), businessName, MadeAt(file), lastSale,
            products is { } p ? (int)p : null,
            customers is { } c ? (int)c : null,
            users is { } u ? (int)u : null,
            editionName);
    }

    /// <summary>
    /// When a backup was made - from its name, which the backup puts the time in.
    /// The file's own date is a fallback for a file that's been renamed.
    /// </summary>
    private static DateTimeOffset MadeAt(string file)
    {
        var stem = Path.GetFileNameWithoutExtension(file);
        var dash = stem.IndexOf('-');
        // Only the text after the first dash is parsed. For "zalverex-yyyyMMdd-HHmmss" that is the
        // stamp. A "before-adding-…" name leaves "adding-…", which fails to parse, so the file's
        // date is used instead.
        if (dash >= 0 && DateTime.TryParseExact(stem[(dash + 1)..], "yyyyMMdd-HHmmss",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var made))
        {
            return made;
        }
        return File.GetLastWriteTime(file);
    }

    private static async Task Exec(NpgsqlConnection conn, string sql)
    {
        // The timeout is 120 seconds, since DROP or RENAME may wait on sessions that are still
        // ending.
        await using var cmd = new NpgsqlCommand(sql, conn) { CommandTimeout = 120 };
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Embedded quotes are doubled: a"b becomes "a""b". The database names can then be placed in
    /// DDL, which can't take parameters.
    /// </summary>
    private static string Q(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Tool output can be long. The message carries at most its first 300 characters, and the full
    /// text goes to the log.
    /// </summary>
    private static string Short(string errors) => errors.Length <= 300 ? errors : errors[..300] + "…";

    private static IResult Problem(string message) => Results.BadRequest(new { error = message });
    private static IResult Busy() => Results.Conflict(new { error = "A backup or restore is already running. Wait for it to finish." });
}
