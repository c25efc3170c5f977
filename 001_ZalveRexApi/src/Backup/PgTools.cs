/*
 * Locates PostgreSQL's client programs and an administrator password, says which one is missing,
 * and uses them to run those programs or open an administrator connection. Bin and SuperPassword
 * are recomputed on every read, which touches the file system, and CanRestore and Problem are
 * built on them. OpenSuperAsync keeps the rest of the Daltano connection string but logs in as
 * postgres. RunAsync needs Bin to be non-null and passes the password to the child through its
 * environment.
 */
using System.Diagnostics;
using Npgsql;

namespace ZalveRex.Api.Backup;

/// <summary>Finds PostgreSQL's backup programs and the superuser's password, and runs them.
/// Both are absent on a developer's computer; Problem says which one is missing.</summary>
public sealed class PgTools(IConfiguration config)
{
    public static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Daltano");

    public static string BackupsDir => Path.Combine(DataDir, "backups");

    private static string Exe(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;

    /// <summary>
    /// Candidates are tried in order, and the first folder holding pg_restore wins; an unset or
    /// blank setting is skipped.
    /// </summary>
    public string? Bin => new[]
        {
            config["Backup:PgBin"],
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "PostgreSQL", "bin")),
            @"C:\Program Files\ZalveRex\PostgreSQL\bin",
            @"C:\Program Files\Daltano\PostgreSQL\bin",
        }
        .FirstOrDefault(d => !string.IsNullOrWhiteSpace(d) && File.Exists(Path.Combine(d, Exe("pg_restore"))));

    public NpgsqlConnectionStringBuilder App => new(config.GetConnectionString("Daltano"));

    private string? SuperPassword
    {
        get
        {
            // A non-empty setting overrides the file, and the file's text is trimmed so a trailing
            // newline isn't sent as part of the password.
            if (config["Backup:SuperuserPassword"] is { Length: > 0 } p) return p;
            try
            {
                var file = Path.Combine(DataDir, "pg-superuser.txt");
                return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { return null; }
        }
    }

    public bool CanRestore => Bin is not null && SuperPassword is not null;

    /// <summary>
    /// Null exactly when CanRestore is true; Bin is tested first, so missing programs are reported
    /// even when the password is also missing.
    /// </summary>
    public string? Problem => Bin is null
        ? "PostgreSQL's backup programs aren't on this computer (a developer's computer?). "
          + "Use the nightly backups or restore.ps1."
        : SuperPassword is null
            ? "Restoring from here needs the database administrator's password, which this "
              + "computer doesn't have. Use restore.ps1."
            : null;

    /// <summary>The administrator (postgres) against the server itself, to drop and create.</summary>
    public async Task<NpgsqlConnection> OpenSuperAsync()
    {
        // Pooling is off, so disposing this connection really closes it instead of returning it to
        // a pool.
        var b = new NpgsqlConnectionStringBuilder(App.ConnectionString)
        { Username = "postgres", Password = SuperPassword, Database = "postgres", Pooling = false };
        var conn = new NpgsqlConnection(b.ConnectionString);
        await conn.OpenAsync();
        return conn;
    }

    /// <summary>The program's exit code, and what it had to say about itself. Output a caller
    /// discards is read anyway, so the pipes never fill.</summary>
    public async Task<(int Exit, string Errors)> RunAsync(
        string program, IEnumerable<string> args, string password, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(Path.Combine(Bin!, Exe(program)))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["PGPASSWORD"] = password;
        using var process = Process.Start(psi) ?? throw new InvalidOperationException(program + " didn't start.");
        // Both streams start draining before the wait for exit, so a full pipe can't stall the
        // child.
        var errors = process.StandardError.ReadToEndAsync(ct);
        var output = process.StandardOutput.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        await output;
        return (process.ExitCode, (await errors).Trim());
    }
}
