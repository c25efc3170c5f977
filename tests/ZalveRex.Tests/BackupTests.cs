/*
 * Integration tests for the backup endpoints, run through a fixture that adds the pg tool folder
 * and the server password to the settings and starts a second copy of the app on Kestrel at
 * loopback. Each job follows the same pattern: a start call returns a Running job, and polling
 * then waits until the job is finished. A restore or merge only goes ahead once a backup file has
 * been checked, so `BackupAndCheckAsync` makes a backup, checks it and returns the check result.
 * When the fixture is disposed, every database named after this one plus an underscore is dropped.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Npgsql;
using ZalveRex.Services;

namespace ZalveRex.Tests;

/// <summary>The service with Debian's pg_dump/pg_restore and the database administrator's password,
/// and a second start of it on Kestrel at 127.0.0.1, since backups answer loopback callers only.</summary>
public class BackupService : ServiceFixture, IAsyncLifetime
{
    /// <summary>
    /// Built on the first call to Local and reused by every later client; null until then.
    /// </summary>
    private WebApplicationFactory<Program>? _local;

    /// <summary>
    /// The tool folder comes from the Backup__PgBin environment variable when it is set, otherwise
    /// from the fixed Debian path. The password is read from the Server connection string and is
    /// empty when that string has none.
    /// </summary>
    protected override IEnumerable<(string Key, string Value)> Settings() =>
    [
        ("Backup:PgBin", Environment.GetEnvironmentVariable("Backup__PgBin") ?? "/usr/lib/postgresql/15/bin"),
        ("Backup:SuperuserPassword", new NpgsqlConnectionStringBuilder(Server).Password ?? ""),
    ];

    /// <summary>A client on this computer's loopback address, signed in as the admin unless told otherwise.</summary>
    public HttpClient Local(bool signedIn = true)
    {
        if (_local is null)
        {
            // WithWebHostBuilder with an empty configure step returns a separate factory, so
            // switching this one to Kestrel leaves Factory and the in-process Admin client as they
            // were.
            _local = Factory.WithWebHostBuilder(_ => { });
            // Port 0 lets the operating system pick a free port. Kestrel has to be chosen before
            // StartServer runs.
            _local.UseKestrel(k => k.Listen(IPAddress.Loopback, 0));
            _local.StartServer();
        }
        var client = _local.CreateClient();
        // Every call returns a new client, so headers added to one client (as the
        // forwarded-address test does) don't reach the others.
        if (signedIn) client.DefaultRequestHeaders.Authorization = new("Bearer", Login.Token);
        return client;
    }

    /// <summary>The scratch and kept-aside databases that checks and restores leave beside this one.</summary>
    async Task IAsyncLifetime.DisposeAsync()
    {
        await DisposeAsync();
        // Connects to the postgres maintenance database, because a database can't be dropped by a
        // session that is connected to it.
        await using var server = new NpgsqlConnection(Server + ";Database=postgres");
        await server.OpenAsync();
        var name = new NpgsqlConnectionStringBuilder(ConnectionString).Database!;
        await using var find = new NpgsqlCommand("SELECT datname FROM pg_database WHERE datname LIKE @p", server);
        // In LIKE, a backslash makes the underscore literal. For a database named shop, this
        // matches shop_x but not shopx.
        find.Parameters.AddWithValue("p", name + @"\_%");
        // The names are read into a list first and dropped only after the reader closes, because a
        // connection runs one command at a time while a reader is open.
        var left = new List<string>();
        await using (var reader = await find.ExecuteReaderAsync())
            while (await reader.ReadAsync()) left.Add(reader.GetString(0));
        foreach (var db in left)
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{db}\" WITH (FORCE)", server).ExecuteNonQueryAsync();
    }
}

/// <summary>Backup now, the job's progress, checking a file, restoring it whole or adding chosen groups.</summary>
public class BackupTests(BackupService service) : IClassFixture<BackupService>
{
    /// <summary>
    /// Awaits the start call and requires a Running job, then waits for the job to end with a
    /// progress callback that does nothing. The job that WaitAsync returns is assumed to be
    /// non-null.
    /// </summary>
    private async Task<BackupJobDto> RunAsync(Task<BackupJobDto> start, BackupApiClient api)
    {
        Assert.Equal("Running", (await start).State);
        var job = await api.WaitAsync(_ => { });
        return job!;
    }

    private async Task<BackupJobDto> BackupAndCheckAsync(BackupApiClient api)
    {
        // An empty folder asks for the backup without a folder chosen by the user.
        var made = await RunAsync(api.StartBackupAsync(""), api);
        Assert.Equal(("Backup", "Done", "Backup made."), (made.Kind, made.State, made.Message));
        // The path is sent wrapped in double quotes, as a pasted path would be, and the check must
        // still succeed with it.
        var check = await RunAsync(api.StartCheckAsync("\"" + made.File + "\""), api);
        Assert.True(check.IsDone, check.Message);
        // The dump is deleted once it has been checked. The restores that follow pass no file
        // path.
        File.Delete(made.File!);
        return check;
    }

    [Fact]
    public async Task Backup_now_writes_a_dump_here_and_where_the_user_chose()
    {
        var api = new BackupApiClient(service.Local());
        var status = await api.GetStatusAsync();
        // Before anything runs, the status must allow both backup and restore, report no problem
        // and keep files for 30 days.
        Assert.Equal((true, true, null, 30), (status!.CanBackup, status.CanRestore, status.Problem, status.KeptDays));
        Assert.Equal(8, status.Groups!.Count);

        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var messages = new List<string>();
            Assert.Equal("Making the backup…", (await api.StartBackupAsync(folder)).Message);
            var job = await api.WaitAsync(messages.Add);
            Assert.Equal(("Backup", "Done"), (job!.Kind, job.State));
            // The dump is written directly inside the chosen folder under its own file name.
            Assert.Equal(Path.Combine(folder, Path.GetFileName(job.File!)), job.File);
            Assert.Equal("Backup saved to " + job.File, job.Message);
            // A size over 1000 bytes shows that real dump content was written.
            Assert.True(new FileInfo(job.File!).Length > 1000);
            Assert.NotNull((await api.GetStatusAsync())!.LastBackupAt);
            // The same file name is also written to the default backup folder, so it is removed
            // there too.
            File.Delete(Path.Combine(status.Folder, Path.GetFileName(job.File!)));
        }
        finally { Directory.Delete(folder, recursive: true); }
    }

    [Fact]
    public async Task A_checked_backup_adds_back_the_chosen_groups()
    {
        var api = new BackupApiClient(service.Local());
        var settings = new SettingsApiClient(service.Admin);
        var samples = (await settings.AddSampleDataAsync()).Added;
        var check = await BackupAndCheckAsync(api);
        Assert.Equal(("Test Shop", 1, "Trial"), (check.Summary!.BusinessName, check.Summary.Users, check.Summary.Licence));
        // The sample data is removed after the backup, so the merge has something to add back.
        await settings.RemoveSampleDataAsync();

        // A wrong password is refused by the start call itself, before any job is created.
        var wrong = await Assert.ThrowsAsync<ApiRequestException>(() => api.StartRestoreAsync(ServiceFixture.AdminUser, "wrong", ["products"]));
        Assert.Equal("Wrong user name or password.", wrong.Message);
        // The group is named here as "Products", while the refused call above used "products".
        var merge = await RunAsync(api.StartRestoreAsync(ServiceFixture.AdminUser, ServiceFixture.AdminPassword, ["Products"]), api);
        Assert.Equal(("Merge", "Done"), (merge.Kind, merge.State));
        Assert.StartsWith("Added: products and categories", merge.Message);
        // The data as it was before adding is backed up first.
        File.Delete(merge.Message![(merge.Message!.IndexOf(" is in ") + 7)..^1]);
        // After the merge, the products are again the ones the sample data added.
        Assert.Equal(samples, (await settings.GetSampleDataAsync()).Products);
    }

    [Fact]
    public async Task A_checked_backup_restores_the_whole_database()
    {
        var api = new BackupApiClient(service.Local());
        var categories = new CategoriesApiClient(service.Admin);
        var check = await BackupAndCheckAsync(api);
        // This category exists only after the backup, so a whole restore must remove it.
        await categories.CreateCategoryAsync("Made after the backup");

        // Polled signed in and without a pause, so polls fall while the database is closed and each is answered.
        Assert.Equal("Running", (await api.StartRestoreAsync(ServiceFixture.AdminUser, ServiceFixture.AdminPassword)).State);
        BackupJobDto? restore;
        // Polls the job until it stops running; the loop ends on the first reply that is not
        // running.
        do restore = await api.GetJobAsync(); while (restore!.IsRunning);
        // The restored file is the one the check named.
        Assert.Equal(("Restore", "Done", check.Summary!.FileName), (restore.Kind, restore.State, restore.File));
        // Waits up to 30 seconds for the service to report healthy again before reading data.
        Assert.True(await api.WaitUntilHealthyAsync(TimeSpan.FromSeconds(30)));
        Assert.DoesNotContain(await categories.GetCategoriesAsync(), c => c.Name == "Made after the backup");
    }

    [Fact]
    public async Task Backups_answer_only_an_administrator_on_this_computer_and_restore_only_a_checked_file()
    {
        // The in-process test server's requests come from no address, and a forwarded request from outside.
        using var noAddress = await service.Admin.GetAsync("backup");
        // The in-process Admin client is refused with a bare 403 status.
        Assert.Equal(HttpStatusCode.Forbidden, noAddress.StatusCode);
        var forwarded = service.Local();
        // This header makes a loopback request count as coming from another computer.
        forwarded.DefaultRequestHeaders.Add("X-Forwarded-For", "10.1.2.3");
        var outside = await Assert.ThrowsAsync<ApiRequestException>(() => new BackupApiClient(forwarded).GetStatusAsync());
        Assert.Equal("Backups are made and restored on the main computer itself.", outside.Message);
        var anonymous = await Assert.ThrowsAsync<ApiRequestException>(() => new BackupApiClient(service.Local(signedIn: false)).StartBackupAsync(""));
        Assert.Equal("Only an administrator can make or restore backups.", anonymous.Message);

        var api = new BackupApiClient(service.Local());
        // A path to a file that doesn't exist is refused at once, with no job started.
        var missing = await Assert.ThrowsAsync<ApiRequestException>(() => api.StartCheckAsync("/no/such/file.dump"));
        Assert.Equal("Choose the backup file (.dump).", missing.Message);
        var notADump = Path.GetTempFileName();
        await File.WriteAllTextAsync(notADump, "not a backup");
        try
        {
            // A plain text file is accepted as a job, but that job ends as Failed.
            var failed = await RunAsync(api.StartCheckAsync(notADump), api);
            Assert.Equal("Failed", failed.State);
            Assert.StartsWith("This file can't be restored.", failed.Message);
        }
        finally { File.Delete(notADump); }
        // With the last check failed, a whole restore is refused.
        var notChecked = await Assert.ThrowsAsync<ApiRequestException>(() => api.StartRestoreAsync(ServiceFixture.AdminUser, ServiceFixture.AdminPassword));
        Assert.StartsWith("Choose the backup first", notChecked.Message);
    }
}
