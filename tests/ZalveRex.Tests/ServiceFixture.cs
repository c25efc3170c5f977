using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using ZalveRex.Contracts;
using ZalveRex.Net;
using ZalveRex.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalveRex.Tests;

/// <summary>
/// Starts the service from its own Program against a fresh PostgreSQL database and goes through
/// first-time setup, the first admin and sign-in the way the desktop client does.
/// The server comes from ZALVEREX_TEST_DB (host, port, user, password), as .ci/run sets it.
/// </summary>
public class ServiceFixture : IAsyncLifetime
{
    public const string AdminUser = "owner";
    public const string AdminPassword = "first-pass-1";

    /// <summary>
    /// Subclasses choose the business type that is sent at setup.
    /// </summary>
    protected virtual string BusinessType => "Supermarket";

    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    /// <summary>The hub stand-in (stubs/Hub) that Licensing:ServerUrl points at.</summary>
    public WebApplication Hub { get; private set; } = null!;
    public string HubUrl { get; private set; } = "";
    public string ConnectionString { get; private set; } = "";
    public HttpClient Admin { get; private set; } = null!;
    public LoginResultDto Login { get; private set; } = null!;
    public SetupStatusDto Setup { get; private set; } = null!;

    /// <summary>
    /// Without ZALVEREX_TEST_DB, a local server with default credentials is used; Database= is
    /// added each time the string is used.
    /// </summary>
    public static string Server =>
        Environment.GetEnvironmentVariable("ZALVEREX_TEST_DB")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";

    public async Task InitializeAsync()
    {
        // Twelve hex digits from a Guid make the name unique per fixture; the name is quoted in
        // the SQL and read back from ConnectionString at disposal.
        var database = "zalverex_test_" + Guid.NewGuid().ToString("N")[..12];
        // CREATE DATABASE runs on the postgres maintenance database, since the new one doesn't
        // exist yet.
        await using (var server = new NpgsqlConnection(Server + ";Database=postgres"))
        {
            await server.OpenAsync();
            await using var create = new NpgsqlCommand($"CREATE DATABASE \"{database}\"", server);
            await create.ExecuteNonQueryAsync();
        }
        ConnectionString = Server + ";Database=" + database;

        // Port 0 lets the OS pick a free port, so the real address is known only from Urls after
        // StartAsync; the trailing slash lets relative paths resolve beneath it.
        Hub = ZalveRex.Stubs.Hub.HubServer.Create(["--urls", "http://127.0.0.1:0"]);
        await Hub.StartAsync();
        HubUrl = Hub.Urls.First() + "/";

        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(web =>
        {
            web.UseSetting("ConnectionStrings:Daltano", ConnectionString);
            web.UseSetting("Tills:Enabled", "false");
            web.UseSetting("Licensing:ServerUrl", HubUrl);
            web.ConfigureLogging(logging => logging.AddProvider(new StartupWatch(_started)));
            // Subclass settings are applied after the fixed ones.
            foreach (var (key, value) in Settings())
                web.UseSetting(key, value);
        });

        var anonymous = NewClient();
        await WaitUntilHealthyAsync(anonymous);

        // Setup, the first admin and sign-in go over the anonymous client, since no token exists
        // yet.
        Setup = await new SetupApiClient(anonymous).CompleteSetupAsync(new CompleteSetupDto(
            "Test Shop", BusinessType, "0977123456", "Lusaka", []));

        var auth = new AuthApiClient(anonymous);
        await auth.CreateFirstAdminAsync(AdminUser, "Owner", AdminPassword);
        Login = await auth.LoginAsync(AdminUser, AdminPassword);
        Admin = NewClient(Login.Token);
    }

    /// <summary>More settings for the service, e.g. a stand-in's address.</summary>
    protected virtual IEnumerable<(string Key, string Value)> Settings() => [];

    public HttpClient NewClient(string? token = null)
    {
        // The trailing slash on the base address makes relative paths such as "sales" resolve at
        // the root.
        var client = Factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("http://localhost/") });
        if (token != null)
            client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return client;
    }

    private async Task WaitUntilHealthyAsync(HttpClient client)
    {
        // Up to 240 tries half a second apart, about two minutes, before giving up.
        for (var i = 0; i < 240; i++)
        {
            var health = await client.GetFromJsonAsync<HealthReply>("health");
            // Both conditions are needed: health alone can report Healthy before this service's
            // own startup has finished seeding.
            if (health?.Status == "Healthy" && _started.Task.IsCompleted)
                return;
            await Task.Delay(500);
        }
        throw new TimeoutException("The service did not become healthy.");
    }

    // DatabaseStartup's readiness is static, so a second fixture in the same run also waits for
    // its own service's startup (migrations and job titles) to log that its database is ready;
    // setup made before that would race the startup's seeding of the job titles.
    private readonly TaskCompletionSource _started = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// One object is both the provider and the logger for every category. Every message is
    /// formatted and checked, and TrySetResult ignores any repeat after the first match.
    /// </summary>
    private sealed class StartupWatch(TaskCompletionSource started) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string category) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel level) => true;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? error, Func<TState, Exception?, string> format)
        {
            if (format(state, error).StartsWith("Database ready")) started.TrySetResult();
        }
        public void Dispose() { }
    }

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        await Hub.DisposeAsync();
        // Pooled connections to the test database are closed first, and FORCE ends any sessions
        // still open, so the drop doesn't fail on open connections.
        NpgsqlConnection.ClearAllPools();
        await using var server = new NpgsqlConnection(Server + ";Database=postgres");
        await server.OpenAsync();
        var database = new NpgsqlConnectionStringBuilder(ConnectionString).Database;
        await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{database}\" WITH (FORCE)", server);
        await drop.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Only Status is read, and it is compared with "Healthy".
    /// </summary>
    private sealed record HealthReply(string Status, string? Detail);
}
