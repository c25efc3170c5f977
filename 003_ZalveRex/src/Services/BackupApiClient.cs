using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalveRex.Services;

/// <summary>The till's view of the server's online backup. Backup to a file,
/// checking a backup file and restore run as server-side background jobs
/// whose state the till reads back.</summary>
public sealed class BackupApiClient
{
    private readonly HttpClient _http;

    public BackupApiClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// Web defaults match camelCase property names case-insensitively, as the server's JSON uses.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new JsonSerializerOptions(JsonSerializerDefaults.Web);

    public sealed record HealthDto(string Status, string? Detail);

    public Task<BackupStatusDto?> GetStatusAsync(CancellationToken ct = default)
        => ApiJson.GetAsync<BackupStatusDto>(_http, "backup", ct);

    public Task<BackupJobDto> StartBackupAsync(string saveTo, CancellationToken ct = default)
        => ApiJson.PostAsync<BackupJobDto>(_http, "backup/now", new { saveTo }, ct);

    public Task<BackupJobDto> StartCheckAsync(string file, CancellationToken ct = default)
        => ApiJson.PostAsync<BackupJobDto>(_http, "backup/check", new { file }, ct);

    // The logon goes with the request only; never logged or persisted on this side.
    public Task<BackupJobDto> StartRestoreAsync(string username, string password,
        IReadOnlyList<string>? groups = null, CancellationToken ct = default)
        => ApiJson.PostAsync<BackupJobDto>(_http, "backup/restore",
            new { username, password, groups }, ct);

    /// <summary>Null when the server reports no job.</summary>
    public async Task<BackupJobDto?> GetJobAsync(CancellationToken ct = default)
    {
        using var response = await _http.GetAsync("backup/job", ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiRequestException.FromResponseAsync(response, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        // A success with an empty body or a JSON null both mean no job, so they are handled before
        // deserializing instead of failing on blank text.
        return string.IsNullOrWhiteSpace(text) || text.Trim() == "null"
            ? null
            : JsonSerializer.Deserialize<BackupJobDto>(text, Json);
    }

    /// <summary>
    /// Follows the running job every second, handing each new message to <paramref name="progress"/>,
    /// until it is no longer running. Null when the server reports no job.
    /// </summary>
    public async Task<BackupJobDto?> WaitAsync(Action<string> progress, CancellationToken ct = default)
    {
        string? last = null;
        while (true)
        {
            var job = await GetJobAsync(ct);
            if (job is null || !job.IsRunning) return job;
            if (job.Message is { } message && message != last) progress(last = message);
            await Task.Delay(1000, ct);
        }
    }

    /// <summary>Polls /health until it answers Healthy, or the timeout
    /// runs out.</summary>
    public async Task<bool> WaitUntilHealthyAsync(TimeSpan max,
        CancellationToken ct = default)
    {
        var until = DateTime.UtcNow + max;
        // The deadline is checked only between attempts, so a slow request can run past max before
        // false comes back.
        while (DateTime.UtcNow < until)
        {
            try
            {
                // Errors from a server that is down or restarting are swallowed below unless the
                // caller cancelled, so they rethrow only then.
                var health = await _http.GetFromJsonAsync<HealthDto>("health", Json, ct);
                // Only the exact status "Healthy" ends the wait; any other status, or no body,
                // counts as not yet up.
                if (health?.Status == "Healthy") return true;
            }
            catch (Exception e) when ((e is HttpRequestException or TaskCanceledException or JsonException)
                                      && !ct.IsCancellationRequested)
            {
                // The server may be down for a while; keep polling.
            }
            // Polls every two seconds; a cancelled token ends the wait here by throwing instead of
            // returning false.
            await Task.Delay(2000, ct);
        }
        return false;
    }
}
