using System.Net.Http;
using System.Net.Http.Json;

namespace ZalveRex.Services;

/// <summary>One till as the manager's Tills screen shows it. <c>LastSeenAt</c> is the
/// last time this till was heard from.</summary>
public sealed record TillDto(
    Guid Id,
    string Name,
    string MachineName,
    bool IsActive,
    DateTimeOffset PairedAt,
    DateTimeOffset? LastSeenAt,
    bool OverLimit)
{
    /// <summary>Who it says it is, what it is doing, and how long ago we heard from it.</summary>
    public string Details
    {
        get
        {
            // A till with no machine name drops the leading part and its comma rather than leaving
            // ", " at the front.
            var who = string.IsNullOrEmpty(MachineName) ? "" : MachineName + ", ";
            // The time is turned to this computer's local zone before formatting, so a till seen
            // at 14:05 shows as "last seen 3 Mar 14:05" here.
            var seen = LastSeenAt is { } t ? $"last seen {t.ToLocalTime():d MMM HH:mm}" : "not seen yet";
            // Switched off takes precedence over the plan limit, so a till that is both shows only
            // "(switched off)".
            var offTheAir = !IsActive ? " (switched off)" : OverLimit ? " (over the plan: can only look things up)" : "";
            return who + seen + offTheAir;
        }
    }

    public string ToggleText => IsActive ? "Switch off" : "Switch on";
}

/// <summary>What <c>GET /tills</c> returns: the pairing details, and every till paired.</summary>
public sealed record TillsDto(int Port, List<string> Addresses, int MaxTills, int AllowedTills, List<TillDto> Tills, string ComputerName);

/// <summary>What <c>POST /tills/pairing</c> returns: the code a screen shows for a new
/// till to pair with, and until when it is valid.</summary>
public sealed record PairingCodeDto(string Code, DateTimeOffset ExpiresAt, int Port, List<string> Addresses, string ComputerName);

/// <summary>
/// Talks to the till API's till and pairing endpoints.
/// </summary>
public sealed class TillsApiClient
{
    private readonly HttpClient _http;

    public TillsApiClient(HttpClient http) => _http = http;

    public Task<TillsDto> GetAsync(CancellationToken ct = default)
        => ApiJson.GetAsync<TillsDto>(_http, "tills", ct);

    public Task<PairingCodeDto> CreatePairingCodeAsync(CancellationToken ct = default)
        => ApiJson.PostAsync<PairingCodeDto>(_http, "tills/pairing", new { }, ct);

    public async Task SaveAsync(Guid id, string name, bool? isActive, CancellationToken ct = default)
    {
        // A null isActive is still sent, as a JSON null beside the name; the request carries both
        // fields every time.
        using var response = await _http.PutAsJsonAsync($"tills/{id}", new { name, isActive }, ct);
        if (!response.IsSuccessStatusCode)
        {
            // Any non-success status becomes an exception, so a caller that returns normally knows
            // the change was accepted.
            throw await ApiRequestException.FromResponseAsync(response, ct);
        }
    }

    public async Task RemoveAsync(Guid id, CancellationToken ct = default)
    {
        // Removal reports failure the same way as saving: a thrown exception built from the
        // response.
        using var response = await _http.DeleteAsync($"tills/{id}", ct);
        if (!response.IsSuccessStatusCode)
        {
            throw await ApiRequestException.FromResponseAsync(response, ct);
        }
    }
}
