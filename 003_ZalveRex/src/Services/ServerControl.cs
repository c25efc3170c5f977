using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Win32;

namespace ZalveRex.Services;

/// <summary>
/// Starts and checks the Windows services of the till's server and its
/// database, and asks the server whether it is healthy.
/// </summary>
public static class ServerControl
{
    /// <summary>
    /// These names must match the services that the administrator script starts by name; renaming
    /// one here without changing the script leaves the two out of step.
    /// </summary>
    public const string ApiService = "ZalveRexApi";
    public const string DatabaseService = "daltano-pg";

    /// <summary>
    /// Whether this is the machine the service runs on — judged by the
    /// service's registration, the one part of the answer that doesn't need a
    /// network round trip or configuration.
    /// </summary>
    public static bool IsInstalledHere
    {
        get
        {
            try
            {
                // Only the presence of the key matters, so a missing key and a registry read that
                // throws both count as not installed.
                using var key = Registry.LocalMachine.OpenSubKey(
                    @$"SYSTEM\CurrentControlSet\Services\{ApiService}");
                return key is not null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// "Running", "StartPending", "StopPending", "Stopped" or "" when the
    /// service isn't registered here.
    /// </summary>
    public static async Task<string> StateAsync(string service)
    {
        var (code, output) = await ScAsync("query", service);
        // A non-zero exit from sc, including the -1 returned when sc.exe could not be run at all,
        // is reported the same way as an unregistered service.
        if (code != 0) return "";

        // The text of sc's output is matched on its English state words; any STATE line matching
        // none of them falls through to the empty result.
        foreach (var line in output.Split('\n'))
        {
            if (line.Contains("STATE", StringComparison.Ordinal))
            {
                if (line.Contains("RUNNING",       StringComparison.Ordinal)) return "Running";
                if (line.Contains("START_PENDING", StringComparison.Ordinal)) return "StartPending";
                if (line.Contains("STOP_PENDING",  StringComparison.Ordinal)) return "StopPending";
                if (line.Contains("STOPPED",       StringComparison.Ordinal)) return "Stopped";
            }
        }
        return "";
    }

    /// <summary>
    /// Starts the database and then the API. Null when every start succeeded
    /// (or the service was already running); otherwise the plain-language
    /// reason for the one that didn't.
    /// </summary>
    public static async Task<string?> StartAsync()
    {
        // The database goes first because the API depends on it; when the database fails to start,
        // the method returns before ever trying the API.
        foreach (var service in new[] { DatabaseService, ApiService })
        {
            var (code, _) = await ScAsync("start", service);
            switch (code)
            {
                case 0:    break;   // started
                // Exit code 1056 means the service is already running, which counts as success so
                // that calling this method twice does no harm.
                case 1056: break;   // already running
                case 5:    return "This Windows user may not start ZalveRex's server. Update ZalveRex, or ask an administrator.";
                case 1060: return "ZalveRex's server isn't installed on this computer.";
                default:   return $"Windows couldn't start {(service == ApiService ? "ZalveRex's server" : "the database")} (error {code}). Restart the computer.";
            }
        }
        return null;
    }

    /// <summary>
    /// Starts the database and restarts the API with administrator rights.
    /// False when the prompt was declined.
    /// </summary>
    public static bool RestartAsAdministrator()
    {
        // Both starts together: UAC asks once for the script, never once per
        // service.
        const string Script = "Start-Service daltano-pg; Restart-Service ZalveRexApi -Force";
        try
        {
            // Verb runas only works through the shell, which is why UseShellExecute is true here.
            // The call returns as soon as the script has been launched, so true does not mean the
            // services came up.
            Process.Start(new ProcessStartInfo("powershell.exe",
                    $"-NoProfile -WindowStyle Hidden -Command \"{Script}\"")
                { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
            return true;
        }
        catch (Exception)
        {
            // Any failure to launch, and not only a declined prompt, lands here and returns false.
            return false; // prompt declined
        }
    }

    public sealed record HealthDto(string Status, string? Detail);

    /// <summary>
    /// Whether <paramref name="http"/> can reach something answering as the
    /// server — and whether that something is serving. A server that is up but
    /// not yet healthy passes on its message.
    /// </summary>
    public static async Task<(ServerHealth Health, string? Message)> HealthAsync(HttpClient http)
    {
        try
        {
            var health = await http.GetFromJsonAsync<HealthDto>(
                "health",
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // Anything other than exactly "Healthy", including a null body, counts as up but still
            // starting.
            return health?.Status == "Healthy"
                ? (ServerHealth.Healthy, null)
                : (ServerHealth.Starting, health?.Detail);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            // TaskCanceledException covers the four-second timeout from HealthClient, so a slow
            // server is reported the same as one that does not answer.
            return (ServerHealth.NoAnswer, null);
        }
    }

    /// <summary>A client for the health probe, with a deadline short enough that
    /// the till's window comes back in seconds rather than minutes.</summary>
    public static HttpClient HealthClient(string baseUrl) => new()
    {
        BaseAddress = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/"),
        Timeout     = TimeSpan.FromSeconds(4),
    };

    private static async Task<(int ExitCode, string Output)> ScAsync(params string[] arguments)
    {
        try
        {
            var psi = new ProcessStartInfo("sc.exe")
            {
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
            };
            foreach (var argument in arguments)
                psi.ArgumentList.Add(argument);
            using var process = Process.Start(psi);
            if (process is null) return (-1, "");

            // Standard output is read to the end before waiting for exit, so the process cannot
            // block on a full output pipe. Standard error is redirected but never read.
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            return (process.ExitCode, output);
        }
        catch (Exception)
        {
            return (-1, "");
        }
    }
}
