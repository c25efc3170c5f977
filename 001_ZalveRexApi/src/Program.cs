/*
 * Hosts the API, also runnable as a Windows service. Configuration comes from the defaults, a
 * per-installation local file and the command line. The builder registers the database context,
 * the till HTTPS listener, background workers, token authentication, a per-IP login rate limit and
 * one authorization policy per permission. After startup, migration and seeding run in the
 * background, and a gate answers 503 for most paths until they finish. The request pipeline runs
 * the exception handler, forwarded headers, the database gate, rate limiting, till access,
 * authentication, authorization and the shop, staff and licence middleware before the endpoint
 * groups.
 */
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ZalveRex.Api.Bar;
using ZalveRex.Api.Backup;
using ZalveRex.Api.Business;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Customers;
using ZalveRex.Api.Data;
using ZalveRex.Api.Fiscal;
using ZalveRex.Api.Floor;
using ZalveRex.Api.Inventory;
using ZalveRex.Api.JobCards;
using ZalveRex.Api.Quotations;
using ZalveRex.Api.Licensing;
using ZalveRex.Api.Payments;
using ZalveRex.Api.Pharmacy;
using ZalveRex.Api.Purchases;
using ZalveRex.Api.Reports;
using ZalveRex.Api.Sales;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Vehicles;
using ZalveRex.Api.Staff;
using ZalveRex.Api.Suppliers;
using ZalveRex.Api.Tills;
using ZalveRex.Api.Taxes;
using ZalveRex.Api.Users;

var builder = WebApplication.CreateBuilder(args);

builder.Host.UseWindowsService(options => options.ServiceName = "ZalveRexApi");

// Per-installation overrides from a local file that upgrades do not overwrite.
var localSettings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Daltano", "appsettings.local.json");
// A missing file raises FileNotFoundException, which is an IOException, so CanRead returns false
// and the file is skipped rather than failing startup.
if (CanRead(localSettings))
{
    builder.Configuration.AddJsonFile(localSettings, optional: true, reloadOnChange: true);
}

// Adding the command line again after the local file makes arguments win over it, since later
// configuration sources override earlier ones.
builder.Configuration.AddCommandLine(args);

var connectionString = builder.Configuration.GetConnectionString("Daltano");
// Startup stops here with a message naming where to set the connection string, instead of failing
// later on the first database call.
if (string.IsNullOrWhiteSpace(connectionString))
{
    throw new InvalidOperationException(
        "Connection string 'Daltano' is not configured. In development, set it with 'dotnet user-secrets'; on a shop PC, in C:\\ProgramData\\Daltano\\appsettings.local.json.");
}

builder.Services.AddDbContext<DaltanoDbContext>(
    options => options.UseNpgsql(connectionString),
    contextLifetime: ServiceLifetime.Scoped,
    optionsLifetime: ServiceLifetime.Scoped);

// Till endpoint: HTTPS with the till certificate on its own port.
var tillsEnabled = builder.Configuration.GetValue("Tills:Enabled", true);
// When there is no till certificate, TillListener gets port 0 and an empty fingerprint instead of
// the configured values.
var tillPort = builder.Configuration.GetValue("Tills:Port", 5443);
var tillCertificate = tillsEnabled ? TillCertificate.LoadOrCreate() : null;
builder.Services.AddSingleton(new TillListener(
    tillCertificate == null ? 0 : tillPort,
    tillCertificate == null ? "" : TillCertificate.Fingerprint(tillCertificate)));
builder.Services.AddSingleton<PairingCodes>();
builder.Services.AddSingleton<PgTools>();
builder.Services.AddSingleton<BackupJobs>();
builder.Services.AddSingleton<PhonePairingCodes>();
builder.Services.AddHttpClient();
builder.Services.AddHttpClient("mobile-money", client => client.Timeout = TimeSpan.FromSeconds(20));
builder.Services.AddScoped<TestFiscalGateway>();
builder.Services.AddScoped<VsdcFiscalGateway>();
builder.Services.AddHostedService<FiscalWorker>();
builder.Services.AddHostedService<TillDiscoveryService>();
if (tillCertificate != null)
{
    // Calling ListenAnyIP in code makes Kestrel ignore the "urls" setting, so this block re-adds
    // those addresses by hand unless Kestrel:Endpoints is configured, which Kestrel binds itself.
    builder.WebHost.ConfigureKestrel(kestrel =>
    {
        kestrel.ListenAnyIP(tillPort, listen => listen.UseHttps(tillCertificate));
        var urls = builder.Configuration["urls"];
        if (!builder.Configuration.GetSection("Kestrel:Endpoints").Exists() && !string.IsNullOrWhiteSpace(urls))
        {
            foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // A wildcard host ("*" or "+") is rewritten to localhost only so that it parses as a
                // Uri; such an address still listens on all interfaces.
                var wildcard = url.Contains("://*") || url.Contains("://+");
                var uri = new Uri(url.Replace("://*", "://localhost").Replace("://+", "://localhost"));
                var https = uri.Scheme == Uri.UriSchemeHttps;
                if (!wildcard && (uri.IsLoopback || uri.Host == "localhost"))
                {
                    kestrel.ListenLocalhost(uri.Port, listen => { if (https) { listen.UseHttps(); } });
                }
                else
                {
                    kestrel.ListenAnyIP(uri.Port, listen => { if (https) { listen.UseHttps(); } });
                }
            }
        }
    });
}

// The "DaltanoToken" scheme is the default, so every request's user comes from
// TokenAuthenticationHandler.
builder.Services
    .AddAuthentication("DaltanoToken")
    .AddScheme<AuthenticationSchemeOptions, TokenAuthenticationHandler>("DaltanoToken", _ => { });

builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;

    // Ten requests per minute per remote address: the eleventh inside one fixed window gets 429,
    // and the count resets when the window rolls over. Callers without an address all share the
    // "unknown" bucket.
    options.AddPolicy("login", http => RateLimitPartition.GetFixedWindowLimiter(
        partitionKey: http.Connection.RemoteIpAddress?.ToString() ?? "unknown",
        _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = 10,
            Window = TimeSpan.FromMinutes(1),
        }));
});

builder.Services.Configure<ForwardedHeadersOptions>(options =>
{
    options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
});

builder.Services.AddAuthorization(options =>
{
    // Every endpoint is login-only; role and per-action checks are added on top per route.
    options.FallbackPolicy = new AuthorizationPolicyBuilder()
        .RequireAuthenticatedUser()
        .Build();
    options.AddPolicy("Admin", policy => policy.RequireRole("Admin"));
    foreach (var permission in Permissions.All)
    {
        // Each policy is named by AuthPolicies.Permission(key) and is met by a "daltano:perm"
        // claim whose value equals that key.
        var key = permission.Key;
        // Admins bypass individual ticks; it is otherwise easy to lock everyone out.
        options.AddPolicy(AuthPolicies.Permission(key), policy => policy.RequireAssertion(context =>
            context.User.IsInRole("Admin") || context.User.HasClaim("daltano:perm", key)));
    }
});

builder.Services.AddOptions<LicensingClientOptions>().Bind(builder.Configuration.GetSection("Licensing"));
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton<LicenceService>();
builder.Services.AddSingleton<PhoneLinkTickets>();
builder.Services.AddSingleton<BarPricing>();
builder.Services.AddSingleton<QrOrdering>();
builder.Services.AddSingleton<RegularsPush>();
// The factory reuses the registered singleton, so the instance injected elsewhere is the one
// running as a background service; AddHostedService<RegularsPush>() alone would build a second
// instance.
builder.Services.AddHostedService<RegularsPush>(sp => sp.GetRequiredService<RegularsPush>());
builder.Services.AddHostedService<LicenceRenewalService>();
builder.Services.AddHttpClient("licensing", (services, client) =>
{
    var url = builder.Configuration["Licensing:ServerUrl"];
    // The trailing slash matters because relative request paths replace the last segment of a base
    // address that lacks one. An empty setting falls back to the options' default ServerUrl.
    client.BaseAddress = new Uri(string.IsNullOrWhiteSpace(url) ? new LicensingClientOptions().ServerUrl : url.TrimEnd('/') + "/");
    client.Timeout = TimeSpan.FromSeconds(20);
});

builder.Services.AddControllers();
builder.Services.AddOpenApi();

var app = builder.Build();

// Migrations and seeding run in the background (once the application has started) so the
// service reports healthy the moment it starts: the desktop app shows a loading
// screen instead of waiting on, or failing because of, database work.
var migrateOnStartup = app.Configuration.GetValue("Database:MigrateOnStartup", true);
// RunAsync gets the ApplicationStopping token so shutdown can cancel migration or seeding in
// progress.
app.Lifetime.ApplicationStarted.Register(() =>
    DatabaseStartup.RunAsync(app.Services, app.Logger, migrateOnStartup, app.Lifetime.ApplicationStopping));

if (app.Environment.IsDevelopment())
{
    // AllowAnonymous is needed here because the fallback policy would otherwise demand a login for
    // the OpenAPI document.
    app.MapOpenApi("/openapi/{documentName}.json").AllowAnonymous();
    app.UseSwaggerUI(options => options.SwaggerEndpoint("/openapi/v1.json", "ZalveRex API v1"));
}

app.UseExceptionHandler(errorApp => errorApp.Run(async context =>
{
    var error = context.Features.Get<IExceptionHandlerFeature>()?.Error;
    // The "N" format gives 32 hex digits; the first 8, upper-cased, form a short reference. It is
    // both logged and returned, so a user's report can be matched to the log entry while the
    // exception itself is never sent to the client.
    var reference = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
    var logger = context.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Errors");
    logger.LogError(error, "Unexpected error {Reference} on {Method} {Path}", reference, context.Request.Method, context.Request.Path);
    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
    await context.Response.WriteAsJsonAsync(new { detail = $"Something went wrong on the server (reference {reference}). Try again; if it keeps happening, tell Daltano the reference." });
}));

// This runs before rate limiting and authentication, so the remote address and scheme they see are
// the ones after forwarded-header processing.
app.UseForwardedHeaders();

// A fallback policy rejects anonymous calls, so this is marked allow-anonymous, and the
// database gate below lets it through: it reports whether the database is ready.
app.MapGet("/health", () => Results.Ok(new
{
    status = DatabaseStartup.IsReady ? "Healthy" : "Starting",
    service = "ZalveRex.Api",
    detail = DatabaseStartup.IsReady ? null : DatabaseStartup.Message,
}))
   .AllowAnonymous();

// Unlike /health, /version is not exempt from the database gate, so it answers 503 until startup
// finishes.
app.MapGet("/version", () => Results.Ok(new
{
    product = "ZalveRex.Api",
    version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0",
    schema = 1,
})).AllowAnonymous();

// Until migrations and seeding finish, answering would mean 500s or, worse, serving
// from an unseeded database. Only /health and /backup/job are let through meanwhile.
app.Use(async (context, next) =>
{
    // StartsWithSegments matches "/health" and "/health/..." but not "/healthz". Every other path
    // is answered with 503 and a Retry-After of 10 seconds.
    if (DatabaseStartup.IsReady
        || context.Request.Path.StartsWithSegments("/health")
        || context.Request.Path.StartsWithSegments("/backup/job"))
    {
        await next();
        return;
    }
    context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
    context.Response.Headers.RetryAfter = "10";
    await context.Response.WriteAsJsonAsync(new { detail = DatabaseStartup.Message });
});

// HTTPS redirection applies in development only and can be switched off with Dev:HttpsRedirect.
if (app.Environment.IsDevelopment() && app.Configuration.GetValue("Dev:HttpsRedirect", true))
{
    app.UseHttpsRedirection();
}

// Order matters: the rate limiter and TillAccessMiddleware run before authentication.
// UseAuthorization ends requests that fail their policy, so the shop, staff and licence middleware
// only see requests that passed it.
app.UseRateLimiter();
app.UseMiddleware<TillAccessMiddleware>();
app.UseAuthentication();
app.UseAuthorization();
app.UseMiddleware<ShopAccessMiddleware>();
app.UseMiddleware<StaffAccessMiddleware>();
app.UseMiddleware<ReadOnlyLicenceMiddleware>();
// Controllers and every endpoint group below fall under the login-only fallback policy unless a
// route marks itself anonymous.
app.MapControllers();
AuthEndpoints.MapAuthEndpoints(app);
PhoneLinkEndpoints.MapPhoneLinkEndpoints(app);
RemoteAccessEndpoints.MapRemoteAccessEndpoints(app);
TillEndpoints.MapTillEndpoints(app);
UserEndpoints.MapUserEndpoints(app);
PositionEndpoints.MapPositionEndpoints(app);
ShopEndpoints.MapShopEndpoints(app);
PharmacyEndpoints.MapPharmacyEndpoints(app);
StaffEndpoints.MapStaffEndpoints(app);
SetupEndpoints.MapSetupEndpoints(app);
ProductEndpoints.MapProductEndpoints(app);
ProductImageEndpoints.MapProductImageEndpoints(app);
CategoryEndpoints.MapCategoryEndpoints(app);
TaxCategoryEndpoints.MapTaxCategoryEndpoints(app);
SampleData.MapSampleDataEndpoints(app);
StarterData.MapStarterDataEndpoints(app);
FloorEndpoints.MapFloorEndpoints(app);
JobCardEndpoints.MapJobCardEndpoints(app);
VehicleEndpoints.MapVehicleEndpoints(app);
CustomerVehicleEndpoints.MapCustomerVehicleEndpoints(app);
CustomerEndpoints.MapCustomerEndpoints(app);
SupplierEndpoints.MapSupplierEndpoints(app);
PurchaseEndpoints.MapPurchaseEndpoints(app);
QuotationEndpoints.MapQuotationEndpoints(app);
ShopStockEndpoints.MapShopStockEndpoints(app);
ReturnEndpoints.MapReturnEndpoints(app);
SaleEndpoints.MapSaleEndpoints(app);
PhoneSales.MapPhoneSalesEndpoints(app);
InventoryEndpoints.MapInventoryEndpoints(app);
ReportEndpoints.MapReportEndpoints(app);
TabularReports.MapTabularReportEndpoints(app);
MobileMoneyEndpoints.MapMobileMoneyEndpoints(app);
SettingsEndpoints.MapSettingsEndpoints(app);
LicenceEndpoints.MapLicenceEndpoints(app);
FiscalEndpoints.MapFiscalEndpoints(app);
BackupEndpoints.MapBackupEndpoints(app);
BarEndpoints.MapBarEndpoints(app);
// Run blocks until the host shuts down.
app.Run();

// CanRead opens the file and disposes it at once. Only access and I/O errors give false; any other
// exception, such as one for a malformed path, propagates.
static bool CanRead(string path)
{
    try
    {
        using var stream = File.OpenRead(path);
        return true;
    }
    catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
    {
        return false;
    }
}
