using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalveRex.Services;

/// <summary>
/// How one till's screen is laid out, and the little switches inside each part of it.
/// This is kept in a file on the till's own computer, so a till keeps the choices it
/// made, and two tills in the same shop can look quite different.
///
/// A switch always has a value, which is either what the till chose or the default.
/// The layout's default is derived, not stored: until a layout is deliberately chosen,
/// a till works out which layout its business category calls for.
/// </summary>
public sealed class TillSettings
{
    public const string Classic = "Classic";
    public const string BarMenu = "BarMenu";
    public const string PartsCounter = "PartsCounter";
    public const string ScanLane = "ScanLane";

    /// <summary>
    /// These are stored as plain text in the file, so renaming a value would leave saved tills with
    /// one no longer recognised.
    /// </summary>
    public const string KeysAuto = "Auto";
    public const string KeysAlways = "Always";
    public const string KeysOff = "Off";

    /// <summary>Whether this till's Layout is something it chose, or whether it
    /// is simply what this business category calls for.</summary>
    public bool LayoutChosen { get; set; }

    /// <summary>The layout this till shows: the one it was set up with, or — until it
    /// is set up with one — the one its business category calls for.</summary>
    [JsonIgnore]
    public string EffectiveLayout => LayoutChosen ? Layout : DefaultLayout;

    /// <summary>The layout this till's business category calls for: the bar one for
    /// a bar, the parts counter for an auto shop, the scan lane for a supermarket, and
    /// the ordinary one for everything else.</summary>
    public static string DefaultLayout => UserRoles.IsBar
        ? BarMenu
        : (UserRoles.IsAutoShop ? PartsCounter : (UserRoles.IsSupermarket ? ScanLane : Classic));

    /// <summary>Let the words wrap over a second line rather than be cut off with an
    /// ellipsis, so a long name can be read in full.</summary>
    public bool WrapNames { get; set; }

    /// <summary>Parts counter: show the one part a group resolves to, rather than a row
    /// that only opens onto that part.</summary>
    public bool HidePartGroups { get; set; }

    /// <summary>Bar layout: each drink shows its own price, next to its name, instead of
    /// only in its picture's caption.</summary>
    public bool PictureWindowPrice { get; set; }

    /// <summary>Raised when this till's settings are saved, so the open screens can follow
    /// the change. Only ever raised once something has actually changed, so nothing reacts
    /// when a page is merely opened.</summary>
    public static event Action? Changed;

    /// <summary>This till's own settings, kept in the computer's local application data.</summary>
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalveRex", "till.json");

    public static TillSettings Load()
    {
        try
        {
            // A missing file, a file holding JSON null, or one that fails to read or parse all
            // give fresh defaults, so loading never throws and a broken file resets the till.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<TillSettings>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception)
        {
            return new();
        }
    }

    /// <summary>Saving is the act of a switch being changed, so this — and only this — is
    /// what tells the other screens something has changed.</summary>
    public void Save()
    {
        // The file is written before Changed is raised, so a listener that reloads sees the new
        // values; a failed write still raises it.
        SaveQuietly();
        Changed?.Invoke();
    }

    /// <summary>Writes this till's preferences without announcing the change.</summary>
    public void SaveQuietly()
    {
        try
        {
            // The folder is created first because File.WriteAllText does not create missing
            // directories on a first run.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Write failures are swallowed, so a till that cannot write its file carries on with
            // its settings held only in memory.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Layout is stored even when not chosen, but EffectiveLayout ignores it until LayoutChosen is
    /// true, so this Classic default only shows after a deliberate choice.
    /// </summary>
    public string Layout { get; set; } = Classic;

    /// <summary>Scan lane only: <c>Auto</c> shows the keys whenever the till has to be
    /// used with a mouse, <c>Always</c> and <c>Off</c> force either way.</summary>
    public string OnScreenKeys { get; set; } = KeysAuto;

    /// <summary>
    /// Which collapsible strips this till has closed, by stable id. A remembered choice,
    /// so a till keeps the shape of its screen from one visit to the next.
    /// </summary>
    public List<string> HiddenColumns { get; set; } = [];

    /// <summary>
    /// How wide this till's cart pane is, by page. The width belongs to the till.
    /// </summary>
    public Dictionary<string, double> CartWidths { get; set; } = new();
}
