using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalveRex.Services;

/// <summary>
/// Zambia's Kwacha denominations, largest first.
/// Gradient backdrops are a stand-in: a photo of a note placed in Assets/Notes
/// replaces its backdrop. Photos are named K10, K20, K50, K100, K200, K500,
/// as .png, .jpg or .jpeg.
/// </summary>
public static class CashNotes
{
    private static readonly (decimal Value, string Start, string End)[] Defaults =
    [
        (10m, "#3F7D3A", "#1F4D1C"),   // green
        (20m, "#D9731A", "#9A4A0B"),   // orange
        (50m, "#C0392B", "#7E1F16"),   // red
        (100m, "#7B3FA0", "#4B1F66"),  // purple
        (200m, "#1F7A8C", "#0E4A57"),  // teal
        (500m, "#8C6A2A", "#5A4214"),  // bronze
    ];

    /// <summary>
    /// Built once on first use and then reused; two threads reaching All together may each run
    /// Load, and the last one wins.
    /// </summary>
    private static IReadOnlyList<CashNote>? _all;

    public static IReadOnlyList<CashNote> All => _all ??= Load();

    private static IReadOnlyList<CashNote> Load()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "Assets", "Notes");
        // Sorted here so All is largest first whatever order Defaults is written in.
        return Defaults
            .OrderByDescending(d => d.Value)
            .Select(d =>
            {
                // The label is also the photo's file stem, so K10 looks for K10.png, K10.jpg, then
                // K10.jpeg.
                var label = $"K{d.Value:0}";
                var background = new LinearGradientBrush(
                    (Color)ColorConverter.ConvertFromString(d.Start),
                    (Color)ColorConverter.ConvertFromString(d.End), 45);
                // Frozen brushes and images can be shared across threads and by every control that
                // shows the note.
                background.Freeze();
                return new CashNote
                {
                    Value = d.Value,
                    Label = label,
                    Background = background,
                    Image = LoadImage(folder, label),
                };
            })
            .ToList();
    }

    private static ImageSource? LoadImage(string folder, string label)
    {
        foreach (var ext in new[] { ".png", ".jpg", ".jpeg" })
        {
            var path = Path.Combine(folder, label + ext);
            if (!File.Exists(path)) continue;

            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards and a bad file throws here, inside the try.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path);
                // Decoding at 120 pixels high keeps memory small; the width follows the photo's
                // aspect ratio.
                image.DecodePixelHeight = 120;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                continue;    // unreadable file: try the next extension
            }
        }
        return null;
    }
}
