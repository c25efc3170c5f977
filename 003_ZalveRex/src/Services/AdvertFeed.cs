using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalveRex.Services;

/// <summary>One rotator image: the file to show and where to fetch it when missing.</summary>
public sealed record AdvertFeedItem(string File, string Url, string[] BusinessTypes, string? Sha256, DateTime? From, DateTime? Until);

/// <summary>The server's adverts.json: a list of banners with download links.</summary>
public sealed record AdvertFeedManifest(int Version, List<AdvertFeedItem> Adverts);

/// <summary>
/// Keeps the login rotator current without waiting for a release. On startup the
/// server's adverts.json is downloaded, and any banner it lists that is not already
/// on this PC is fetched and saved to a local cache; the rotator then shows
/// downloaded banners ahead of the ones bundled with the build, and removes
/// banners the server has dropped.
///
/// Everything fails soft. No feed URL, no network, a malformed manifest or a
/// banner that will not decode simply leaves the existing set on screen.
/// </summary>
public static class AdvertFeed
{
    /// <summary>
    /// Downloads that are empty or larger than 3 MiB (3,145,728 bytes) are discarded unsaved.
    /// </summary>
    private const long MaxBannerBytes = 3 * 1024 * 1024;

    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Where the manifest lives. Unset, nothing is fetched and only the
    /// bundled banners are shown.
    /// </summary>
    public static string? FeedUrl { get; set; }

    private static string CacheFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalveRex", "Adverts");

    private static string ManifestPath => Path.Combine(CacheFolder, "adverts.json");

    private static string CheckedPath => Path.Combine(CacheFolder, "last-check.txt");

    /// <summary>The banners to show for a business type: the server's downloads (dated,
    /// valid, matching the type), else the image files bundled with the build - Assets\Adverts\{type} then Assets\Adverts\All.</summary>
    public static IReadOnlyList<string> CurrentFiles(string businessType)
    {
        var downloaded = DownloadedFiles(businessType);
        if (downloaded.Count > 0)
        {
            return downloaded;
        }

        var root = Path.Combine(AppContext.BaseDirectory, "Assets", "Adverts");
        return new[] { Path.Combine(root, businessType), Path.Combine(root, "All") }
            .Where(Directory.Exists)
            .SelectMany(Directory.EnumerateFiles)
            .Where(IsImageFile)
            .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Fetches the manifest and any missing banners. Returns true when the set of
    /// banners for the business type has changed, so the rotator should reload.</summary>
    public static async Task<bool> UpdateAsync(string businessType, CancellationToken ct = default)
    {
        // Only an absolute https feed is fetched; anything else returns false without touching the
        // cache.
        if (string.IsNullOrWhiteSpace(FeedUrl) || !Uri.TryCreate(FeedUrl, UriKind.Absolute, out var feed) || feed.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        try
        {
            // The check time is written in round-trip "o" format, so it parses back exactly; an
            // unreadable file simply lets the check run.
            if (File.Exists(CheckedPath) && DateTime.TryParse(File.ReadAllText(CheckedPath), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var checkedAt)
                && DateTime.UtcNow - checkedAt.ToUniversalTime() < CheckEvery)
            {
                return false;
            }

            // The folder has to exist before banners or the manifest are written into it.
            Directory.CreateDirectory(CacheFolder);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var json = await http.GetStringAsync(feed, ct);
            var manifest = JsonSerializer.Deserialize<AdvertFeedManifest>(json, Json);
            if (manifest?.Adverts is null)
            {
                return false;
            }

            // Taken before any downloads, so the comparison below sees what the rotator was
            // showing.
            var before = string.Join("|", CurrentFiles(businessType));
            foreach (var item in manifest.Adverts)
            {
                await DownloadAsync(http, item, ct);
            }

            // The manifest is saved only after every download has been attempted, so CurrentFiles
            // never lists banners newer than this run; any exception before this point leaves the
            // old manifest and check time in place.
            await File.WriteAllTextAsync(ManifestPath, json, ct);
            await File.WriteAllTextAsync(CheckedPath, DateTime.UtcNow.ToString("o"), ct);
            // Runs after the new manifest is saved, so files dropped from the feed vanish from the
            // cache as well as from the list.
            RemoveUnlisted(manifest);
            return before != string.Join("|", CurrentFiles(businessType));
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static async Task DownloadAsync(HttpClient http, AdvertFeedItem item, CancellationToken ct)
    {
        // SafeFileName rejects paths and non-image names, so a manifest entry cannot write outside
        // the cache folder.
        var file = SafeFileName(item.File);
        if (file is null || !Uri.TryCreate(item.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
        {
            return;
        }

        var target = Path.Combine(CacheFolder, file);
        // An existing file is kept when no hash is given or the hash matches; a mismatch forces a
        // fresh download.
        if (File.Exists(target))
        {
            if (item.Sha256 is null || Matches(File.ReadAllBytes(target), item.Sha256))
            {
                return;
            }
        }

        var bytes = await http.GetByteArrayAsync(url, ct);
        if (bytes.Length == 0 || bytes.Length > MaxBannerBytes)
        {
            return;
        }

        if (item.Sha256 is not null && !Matches(bytes, item.Sha256))
        {
            return;
        }

        try
        {
            // The result is discarded; the call only proves the bytes decode as an image before
            // they are saved.
            ImageTools.ToBitmap(bytes);
        }
        catch (Exception)
        {
            return;
        }

        // The file is written beside the target and then moved over it, so a failed write never
        // leaves a partial banner under the real name.
        var temp = target + ".download";
        await File.WriteAllBytesAsync(temp, bytes, ct);
        File.Move(temp, target, true);
    }

    private static IReadOnlyList<string> DownloadedFiles(string businessType)
    {
        try
        {
            if (!File.Exists(ManifestPath))
            {
                return Array.Empty<string>();
            }

            var manifest = JsonSerializer.Deserialize<AdvertFeedManifest>(File.ReadAllText(ManifestPath), Json);
            var today = DateTime.Today;
            // No business types means the banner shows for every type. Dates compare by day
            // against local today, and both ends are inclusive.
            var names = (manifest?.Adverts ?? new())
                .Where(a => a.BusinessTypes is null || a.BusinessTypes.Length == 0
                            || a.BusinessTypes.Contains(businessType, StringComparer.OrdinalIgnoreCase))
                .Where(a => (a.From is null || a.From.Value.Date <= today)
                            && (a.Until is null || a.Until.Value.Date >= today))
                .Select(a => SafeFileName(a.File))
                .Where(n => n is not null)
                .Select(n => Path.Combine(CacheFolder, n!))
                .Where(File.Exists);
            // Only files that exist on disk are returned, so listed banners whose download failed
            // are skipped.
            return names.ToList();
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }

    private static void RemoveUnlisted(AdvertFeedManifest manifest)
    {
        var keep = manifest.Adverts.Select(a => SafeFileName(a.File)).Where(n => n is not null).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only image files are removed; the manifest and the check-time file in the same folder
        // stay.
        foreach (var path in Directory.EnumerateFiles(CacheFolder).Where(IsImageFile))
        {
            if (!keep.Contains(Path.GetFileName(path)))
            {
                try
                {
                    // A file still in use by the rotator may fail to delete; it is left for the
                    // next check.
                    File.Delete(path);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    private static string? SafeFileName(string? file)
    {
        var name = Path.GetFileName(file ?? "");
        // The name must equal its own file-name part, so "a/b.png" or "..\x.jpg" gives null.
        return name.Length > 0 && name == file && IsImageFile(name) ? name : null;
    }

    private static bool IsImageFile(string path) =>
        path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase);

    private static bool Matches(byte[] bytes, string sha256) =>
        string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), sha256.Trim(), StringComparison.OrdinalIgnoreCase);
}
