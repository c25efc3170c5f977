using System.Windows.Media;

namespace ZalveRex.Services;

/// <summary>
/// A Zambian Kwacha banknote, drawn as a gradient backdrop with its label, or
/// shown as its photo when one has been added.
/// </summary>
public sealed class CashNote
{
    public required decimal Value { get; init; }
    public required string Label { get; init; }
    public required Brush Background { get; init; }

    /// <summary>The photo of the note, when one has been added.</summary>
    public ImageSource? Image { get; init; }

    /// <summary>
    /// True only when a photo loaded; a missing or unreadable file leaves Image null and the
    /// gradient backdrop in use.
    /// </summary>
    public bool HasImage => Image is not null;
}
