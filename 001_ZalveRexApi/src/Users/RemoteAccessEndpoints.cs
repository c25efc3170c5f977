using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Licensing;

namespace ZalveRex.Api.Users;

/// <summary>What this computer has set up for phones to reach it over the internet.</summary>
public sealed record RemoteAccessResponse(bool ProgramInstalled, bool ServiceInstalled, bool Running,
    string PhoneAddress, string Message);

/// <summary>The tunnel's token and the https address phones use through it.</summary>
public sealed record RemoteAccessRequest(string? Token, string? PhoneAddress);

/// <summary>
/// Remote access: the tunnel program (cloudflared, found at <c>RemoteAccess:Program</c> or beside the
/// API) runs as a Windows service with the token, so phones reach this computer at the business's
/// phone address. Turning it on saves that address; turning it off removes the service and the address.
/// </summary>
public static class RemoteAccessEndpoints
{
    /// <summary>
    /// ServiceState and the start call look the service up by this name.
    /// </summary>
    private const string ServiceName = "cloudflared";

    public static IEndpointRouteBuilder MapRemoteAccessEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/phone-link/remote-access").RequireAuthorization("Admin");

        group.MapGet("/", async (DaltanoDbContext db, IConfiguration config, CancellationToken ct) =>
            Results.Ok(await DescribeAsync(db, config, null, ct)));
        group.MapPut("/", (RemoteAccessRequest request, DaltanoDbContext db, IConfiguration config, CancellationToken ct) =>
            TurnOnAsync(request.Token, request.PhoneAddress, db, config, ct));
        group.MapPost("/from-daltano", async (LicenceService licences, DaltanoDbContext db, IConfiguration config, CancellationToken ct) =>
        {
            var (answer, error) = await licences.GetRemoteAccessAsync(ct);
            // When the licence service returns no answer, its error text goes back with status 502
            // and nothing is installed.
            if (answer is null)
                return Results.Json(new { error }, statusCode: StatusCodes.Status502BadGateway);
            return await TurnOnAsync(answer.Token, answer.PhoneAddress, db, config, ct);
        });
        group.MapDelete("/", TurnOffAsync);
        return app;
    }

    private static async Task<IResult> TurnOnAsync(string? token, string? phoneAddress, DaltanoDbContext db, IConfiguration config, CancellationToken ct)
    {
        token = (token ?? "").Trim();
        // A final slash is dropped, so an address typed with or without one is stored the same.
        var address = (phoneAddress ?? "").Trim().TrimEnd('/');
        // The same rule as PUT /phone-link/address.
        if (token.Length == 0 || !Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps
            || address.Length > Business.BusinessSettings.PhoneAddressMaxLength)
            return Results.BadRequest(new ApiProblem<string>("Enter the token and a secure address that starts with https://."));

        var settings = await db.BusinessSettings.FirstOrDefaultAsync(s => s.Id == 1, ct);
        if (settings is null) return Results.Conflict(new ApiProblem<string>("Business setup has not been completed."));

        var program = ProgramPath(config);
        // Without Windows or the program, nothing is installed and the address is not saved. The
        // reply is still 200, with a message saying why.
        if (!OperatingSystem.IsWindows() || program is null)
            return Results.Ok(await DescribeAsync(db, config, null, ct));

        // A service left from an earlier token is replaced by one with the new token.
        if (ServiceState() is not null) await RunAsync(program, ["service", "uninstall"], ct);
        // ArgumentList passes the token as one argument, so spaces or quotes in it are not split
        // or reinterpreted.
        var (exit, output) = await RunAsync(program, ["service", "install", token], ct);
        if (exit != 0)
            return Results.BadRequest(new ApiProblem<string>($"The remote access program could not be set up: {output}"));
        if (ServiceState() is { } state && state != ServiceControllerStatus.Running)
        {
            using var service = new ServiceController(ServiceName);
            service.Start();
        }

        // The address is saved only after the install succeeded, so a failed install keeps the
        // previous address.
        settings.PhoneAddress = address;
        await db.SaveChangesAsync(ct);
        return Results.Ok(await DescribeAsync(db, config, "Remote access is on.", ct));
    }

    private static async Task<IResult> TurnOffAsync(DaltanoDbContext db, IConfiguration config, CancellationToken ct)
    {
        var program = ProgramPath(config);
        if (OperatingSystem.IsWindows() && program is not null && ServiceState() is not null)
        {
            var (exit, output) = await RunAsync(program, ["service", "uninstall"], ct);
            // A failed uninstall returns before the address is cleared.
            if (exit != 0)
                return Results.BadRequest(new ApiProblem<string>($"The remote access program could not be removed: {output}"));
        }

        // The address is cleared even when there is no Windows or program, so the stored state
        // reads as off.
        var settings = await db.BusinessSettings.FirstOrDefaultAsync(s => s.Id == 1, ct);
        if (settings is not null)
        {
            settings.PhoneAddress = null;
            await db.SaveChangesAsync(ct);
        }
        return Results.Ok(await DescribeAsync(db, config, "Remote access is off.", ct));
    }

    private static async Task<RemoteAccessResponse> DescribeAsync(DaltanoDbContext db, IConfiguration config, string? message, CancellationToken ct)
    {
        var address = await db.BusinessSettings.AsNoTracking()
            .Where(s => s.Id == 1).Select(s => s.PhoneAddress).FirstOrDefaultAsync(ct) ?? "";
        var program = ProgramPath(config);
        var state = OperatingSystem.IsWindows() ? ServiceState() : null;
        var running = OperatingSystem.IsWindows() && state == ServiceControllerStatus.Running;

        // Checks run in order: not Windows, no program, no service, then running or not.
        message ??= !OperatingSystem.IsWindows()
            ? "Remote access is set up on the Windows computer that runs ZalveRex."
            : program is null
                ? "The remote access program (cloudflared) is not installed on this computer."
                : state is null ? "Remote access is off."
                : running ? "Remote access is on." : "Remote access is set up but not running.";
        return new RemoteAccessResponse(program is not null, state is not null, running, address, message);
    }

    /// <summary>The tunnel program, if it is on this computer.</summary>
    private static string? ProgramPath(IConfiguration config)
    {
        string[] candidates =
        [
            config["RemoteAccess:Program"] ?? "",
            Path.Combine(AppContext.BaseDirectory, "cloudflared.exe"),
            Path.Combine(AppContext.BaseDirectory, "..", "cloudflared", "cloudflared.exe"),
        ];
        // The configured path is tried first; an unset setting is skipped by the length check.
        return candidates.FirstOrDefault(p => p.Length > 0 && File.Exists(p));
    }

    /// <summary>The service's state, or null when it is not installed (or this is not Windows).</summary>
    private static ServiceControllerStatus? ServiceState()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var service = new ServiceController(ServiceName);
            // Reading Status for a service that does not exist throws InvalidOperationException,
            // which is caught below.
            return service.Status;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private static async Task<(int Exit, string Output)> RunAsync(string program, IEnumerable<string> args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(program)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("The remote access program didn't start.");
        // Both streams are read before waiting for exit, so a full output pipe cannot stall the
        // program while the API waits on it.
        var errors = process.StandardError.ReadToEndAsync(ct);
        var output = process.StandardOutput.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        // Error text comes first; Trim removes the joining space when either stream is empty.
        return (process.ExitCode, ((await errors) + " " + (await output)).Trim());
    }
}
