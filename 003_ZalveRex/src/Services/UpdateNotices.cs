using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalveRex.Services;

/// <summary>
/// One released version's notes, trimmed to what the business shows — the
/// "What's New" screen.
/// </summary>
public sealed record WhatsNewVersion(string Version, string Date, IReadOnlyList<string> Changes)
{
    /// <summary>"Version 1.3.27  ·  1 May 2026".</summary>
    public string Heading
    {
        get
        {
            // The date is parsed in the current culture. If it cannot be read, the heading shows
            // the version alone, e.g. "Version 1.3.27".
            return DateTime.TryParse(Date, out var d)
                ? $"Version {Version}  ·  {d:d MMMM yyyy}"
                : "Version " + Version;
        }
    }
}

/// <summary>
/// What's new since the copy someone runs right now. Each business hears about
/// its own module, however many minor versions it skipped.
/// </summary>
public static class UpdateNotices
{
    /// <summary>
    /// Public feed, no login. UpdateUrl is the packaged installer the button downloads.
    /// </summary>
    public const string FeedUrl = "https://daltano.example/downloads/updates.json";

    public const string DownloadUrl = "https://daltano.example/downloads/pos-desktop";

    /// <summary>Installer EXE for updates.</summary>
    public const string UpdateUrl = "https://daltano.example/downloads/pos-desktop-update";

    const string App = "desktop";

    /// <summary>
    /// Web defaults match JSON property names case-insensitively and camelCase, so "releases" binds
    /// to Releases.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>This copy, for the heading and the updater's arguments.</summary>
    public static Version Current { get; }
        = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version is { } v
        ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0))
        : new Version(0, 0, 0);

    /// <summary>For the window title and the sign-in footer. Never hard-code a
    /// version.</summary>
    public static string VersionText => $"ZalveRex • {Current}";

    /// <summary>
    /// The feed's newest release for this business, or null: nothing newer,
    /// nothing for them, or the feed could not be reached. An important offer
    /// is returned even after "Maybe later".
    /// </summary>
    public static async Task<UpdateOffer?> CheckAsync(string businessType, CancellationToken ct = default,
        bool ignoreLater = false)
    {
        ReleaseNotes? notes;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            notes = await http.GetFromJsonAsync<ReleaseNotes>(FeedUrl, Json, ct);
        }
        catch
        {
            return null;                                       // offline / feed moved: stay silent
        }
        var offer = Find(notes, businessType);
        if (offer is null)
        {
            return null;
        }
        // Important offers skip the "Maybe later" check entirely, as does an explicit ignoreLater.
        if (!ignoreLater && !offer.Important)
        {
            var later = LaterFor();
            // An unreadable "later" file parses as 0.0.0, so it never silences a real offer.
            if (later is not null && Parse(later) >= Parse(offer.Version))
            {
                return null;                                   // they already said so
            }
        }
        return offer;
    }

    /// <summary>The Hub's Check now button. It shows the dismissed offer again,
    /// and tells whether the feed was reached at all.</summary>
    public static async Task<(UpdateOffer? Offer, bool Reached)> CheckNowAsync(string businessType,
        CancellationToken ct = default)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var notes = await http.GetFromJsonAsync<ReleaseNotes>(FeedUrl, Json, ct);
            return (Find(notes, businessType), true);
        }
        catch
        {
            return (null, false);
        }
    }

    /// <summary>Pure: testable without the network.</summary>
    public static UpdateOffer? Find(ReleaseNotes? notes, string businessType)
    {
        // Only this app's releases newer than the running copy count, newest first, so releases[0]
        // is the highest version.
        var releases = (notes?.Releases ?? Array.Empty<Release>())
            .Where(r => r.App.Equals(App, StringComparison.OrdinalIgnoreCase)
                        && Parse(r.Version) > Current)
            .OrderByDescending(r => Parse(r.Version)).ToList();
        // Every release's changes are pooled, so someone who skipped several versions still sees
        // each change for their module.
        var changes = releases.SelectMany(r => r.Changes.Where(c => c.IsFor(businessType))).ToList();
        if (changes.Count == 0)
        {
            // A non-empty change list implies at least one release, so releases[0] below always
            // exists.
            return null;     // nothing in THIS copy's module: no prompt, ever
        }
        var history = releases.Select(r => new WhatsNewVersion(r.Version, r.Date,
                r.Changes.Where(c => c.IsFor(businessType)).Select(c => c.Text).ToList()))
            .Where(v => v.Changes.Count > 0).ToList();
        // The offered version is the newest release even when that release itself had nothing for
        // this business. The same change text repeated across releases is listed once. Important
        // and Full are true if any release says so.
        return new UpdateOffer(releases[0].Version,
            changes.Select(c => c.Text).Distinct().ToList(),
            changes.Any(c => c.Important), history, releases.Any(r => r.Full));
    }

    /// <summary>Hub What's New: changes since the seen (or installed) version, not
    /// only the newest release.</summary>
    public static async Task<IReadOnlyList<WhatsNewVersion>> InThisVersionAsync(
        string businessType, Version? after, int max = 3)
    {
        ReleaseNotes? notes;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // No cancellation token here; only the 15 second timeout ends a stalled request.
            notes = await http.GetFromJsonAsync<ReleaseNotes>(FeedUrl, Json);
        }
        catch
        {
            return Array.Empty<WhatsNewVersion>();
        }
        // This keeps only releases up to the running copy and newer than the seen version. With no
        // seen version it shows at most max (default 3); otherwise it shows up to 12 sections.
        return (notes?.Releases ?? Array.Empty<Release>())
            .Where(r => r.App.Equals(App, StringComparison.OrdinalIgnoreCase)
                        && Parse(r.Version) <= Current
                        && (after is null || Parse(r.Version) > after))
            .OrderByDescending(r => Parse(r.Version))
            .Select(r => new WhatsNewVersion(r.Version, r.Date,
                r.Changes.Where(c => c.IsFor(businessType)).Select(c => c.Text).ToList()))
            .Where(v => v.Changes.Count > 0)
            .Take(after is null ? max : 12)
            .ToList();
    }

    /// <summary>Marked once the Hub has settled, in the shared
    /// %LOCALAPPDATA%\ZalveRex folder.</summary>
    static string SeenFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalveRex", "whats-new-seen.txt");

    public static Version? SeenVersion()
    {
        // A missing or unreadable file means nothing was seen, which shows the default number of
        // recent versions.
        try { return File.Exists(SeenFile) ? Parse(File.ReadAllText(SeenFile).Trim()) : null; }
        catch { return null; }
    }

    public static void MarkSeen()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SeenFile)!);
            // The running version is stored, so notes already shown are skipped until a newer copy
            // runs.
            File.WriteAllText(SeenFile, Current.ToString());
        }
        catch { }
    }

    static string StateFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalveRex", "update-later.txt");

    static string? LaterFor()
    {
        try
        {
            return File.Exists(StateFile) ? File.ReadAllText(StateFile).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>"Maybe later": quiet until a NEWER version than the one said no to.</summary>
    public static void Later(string version)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
            // Stored as given. CheckAsync compares it through Parse against each later offer.
            File.WriteAllText(StateFile, version);
        }
        catch
        {
            // best effort: being asked again is the right failure
        }
    }

    static Version Parse(string? text) =>
        Version.TryParse(text, out var v) ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0)) : new Version(0, 0, 0);
}
