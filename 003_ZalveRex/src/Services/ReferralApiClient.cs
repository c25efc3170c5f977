using System.Net.Http;
using System.Text.Json.Serialization;

namespace ZalveRex.Services;

/// <summary>
/// This shop's referral standing: its code, its points with what each scheme pays,
/// the shops it has brought in, and who referred it. Read from the API.
/// </summary>
public sealed record ReferralStatusDto(
    string Code,
    int Points,
    int Referred,
    string ReferredBy,
    string Name,
    string Phone,
    int JoinPoints,
    int TrialPoints,
    int PaidPoints)
{
    /// <summary>
    /// Each property carries its JSON name explicitly so the record binds to the API's camel-case
    /// fields even with default, case-sensitive serializer options.
    /// </summary>
    [JsonPropertyName("code")] public string Code { get; init; } = Code;
    [JsonPropertyName("points")] public int Points { get; init; } = Points;
    [JsonPropertyName("referred")] public int Referred { get; init; } = Referred;
    [JsonPropertyName("referredBy")] public string ReferredBy { get; init; } = ReferredBy;
    [JsonPropertyName("name")] public string Name { get; init; } = Name;
    [JsonPropertyName("phone")] public string Phone { get; init; } = Phone;
    [JsonPropertyName("joinPoints")] public int JoinPoints { get; init; } = JoinPoints;
    [JsonPropertyName("trialPoints")] public int TrialPoints { get; init; } = TrialPoints;
    [JsonPropertyName("paidPoints")] public int PaidPoints { get; init; } = PaidPoints;
}

/// <summary>
/// The till's licence and referral calls to the API.
/// </summary>
public sealed class LicenceApiClient
{
    private readonly HttpClient http;

    /// <summary>
    /// The HttpClient is supplied from outside and not disposed here; its base address decides
    /// where the relative paths below go.
    /// </summary>
    public LicenceApiClient(HttpClient http) => this.http = http;

    /// <summary>The licence as this installation holds it.</summary>
    public Task<LicenceStatusDto> GetAsync(CancellationToken ct = default)
        => ApiJson.GetAsync<LicenceStatusDto>(http, "licence", ct);

    /// <summary>Enters a licence key for this installation.</summary>
    public Task<LicenceStatusDto> ActivateAsync(string licenceKey, CancellationToken ct = default)
        => ApiJson.PostAsync<LicenceStatusDto>(http, "licence/activate", new { licenceKey }, ct);

    /// <summary>Asks the API to check the licence again.</summary>
    public Task<LicenceStatusDto> RefreshAsync(CancellationToken ct = default)
        => ApiJson.PostAsync<LicenceStatusDto>(http, "licence/refresh", new { }, ct);

    /// <summary>This shop's points, its referrer, and the points each scheme pays.</summary>
    public Task<ReferralStatusDto> GetReferralAsync(CancellationToken ct = default)
        => ApiJson.GetAsync<ReferralStatusDto>(http, "licence/referral", ct);

    /// <summary>Records who introduced this shop.</summary>
    public Task<ReferralStatusDto> IntroducedByAsync(string code, CancellationToken ct = default)
        => ApiJson.PostAsync<ReferralStatusDto>(http, "licence/referral/introduced-by", new { code }, ct);
}
