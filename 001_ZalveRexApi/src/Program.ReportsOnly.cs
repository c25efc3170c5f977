/*
 * Configures and starts a web host that runs as a Windows service and answers a single GET route
 * for reports. Services are registered first: OpenAPI and Swagger with an HTTP bearer scheme, a
 * PostgreSQL DbContext, problem details and a license service singleton. Build then fixes the
 * service container, the exception handler enters the pipeline, and the route is mapped before Run
 * blocks until shutdown.
 */
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Npgsql;
using ZalveRex.Api;
using ZalveRex.Api.Data;
using ZalveRex.Api.Reports;
using ZalveRex.Licensing;
using Swashbuckle.AspNetCore.SwaggerGen;

var builder = WebApplication.CreateBuilder(args);

builder.Host.UseWindowsService(o => o.ServiceName = "ZalveRex");

builder.Services
    .AddOpenApi()
    .AddEndpointsApiExplorer()
    .AddSwaggerGen(options =>
        options.AddSecurityDefinition("Bearer", new Microsoft.OpenApi.OpenApiSecurityScheme
        {
            Type         = Microsoft.OpenApi.SecuritySchemeType.Http,
            Scheme       = "bearer",
            BearerFormat = "JWT",
        }))
    .AddDbContext<DaltanoDbContext>(o =>
    {
        // Split queries make EF Core load each included collection with its own SQL statement
        // instead of one wide joined result.
        o.UseNpgsql(builder.Configuration.GetConnectionString("Daltano"), npgsqlOptions =>
            npgsqlOptions.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery));
        // Entity and property names map to lower snake_case table and column names.
        o.UseSnakeCaseNamingConvention();
    });

// UseExceptionHandler with no options needs a problem details service registered to write its
// error responses; without this line startup fails.
builder.Services.AddProblemDetails();

// ---------------------------------------------------------------------------
// App services
// ---------------------------------------------------------------------------

builder.Services.AddSingleton<ILicenseService, LicenseService>();

var app = builder.Build();

// ---------------------------------------------------------------------------
// Middleware pipeline
// ---------------------------------------------------------------------------

app.UseExceptionHandler();

// ---------------------------------------------------------------------------
// Endpoints
// ---------------------------------------------------------------------------

app.MapGet("/api/reports/{key}", TabularReports.HandleRun);

app.Run();
