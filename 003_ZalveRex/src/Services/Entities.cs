using System.IO;
using System.Text.Json.Serialization;

namespace ZalveRex.Services;

/// <summary>
/// The installation's licence state, as the API reports it.
/// </summary>
public sealed record LicenceStatusDto(
    string State,
    string Kind,
    string PlanName,
    string CustomerName,
    int MaxShops,
    int MaxTills,
    DateTimeOffset? ValidUntil,
    DateTimeOffset? PaidUntil,
    DateTimeOffset? UpdatesUntil,
    int? DaysLeft,
    bool IsReadOnly,
    string Message,
    Guid InstallationId,
    bool HasKey,
    string? KeyHint,
    DateTimeOffset? LastCheckAt,
    string? LastCheckError,
    // The features this plan unlocks.
    IReadOnlyList<string>? Features = null)
{
    /// <summary>
    /// The JSON name is fixed so the list binds to "features" whatever naming policy the serializer
    /// uses; a missing list stays null.
    /// </summary>
    [JsonPropertyName("features")] public IReadOnlyList<string>? Features { get; init; } = Features;
}

/// <summary>
/// The payment screen layouts the till can switch between, and the layout it
/// opens on. Remembered per user, so each user gets back the layout they last chose.
/// </summary>
public static class PaymentLayouts
{
    public const string Tiles = "Tiles";
    public const string QuickCash = "QuickCash";
    public const string Split = "Split";

    // Where the chosen layouts are kept on this installation.
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalveRex", "payment-layouts.json");

    /// <summary>The signed-in user's id, or the entry used while no one is signed in.</summary>
    private static string Key(Guid? userId) => userId?.ToString() ?? "anyone";

    /// <summary>The layout that user last settled on.</summary>
    public static string For(Guid? userId)
    {
        // A missing, unreadable or unknown entry falls back to Tiles, so a hand-edited or stale
        // file can never open the panel on a layout the till does not have.
        return Load().TryGetValue(Key(userId), out var saved) && saved is Tiles or QuickCash or Split
            ? saved
            : Tiles;
    }

    /// <summary>Remembers the layout the cashier turned the panel to, for next time.</summary>
    public static void Save(Guid? userId, string layout)
    {
        try
        {
            // The whole file is read and rewritten, so other users' layouts are kept; if it could
            // not be read, they start over from an empty set.
            var all = Load();
            all[Key(userId)] = layout;
            // The folder may not exist on first use; creating it when it already exists does
            // nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Written to a temporary file first, then moved over the old one.
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(all));
            // Moving over the old file means a crash mid-write leaves either the old or the new
            // layouts, never half a file.
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception)
        {
            // Forgetting which layout someone turned the panel to is not worth failing the sale.
        }
    }

    private static Dictionary<string, string> Load()
    {
        try
        {
            // A file holding the JSON literal null deserialises to null, and is treated as empty.
            return File.Exists(FilePath)
                ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception)
        {
            // A corrupt or locked file reads as no saved layouts rather than an error, so callers
            // never need to guard against it.
            return new();
        }
    }
}
