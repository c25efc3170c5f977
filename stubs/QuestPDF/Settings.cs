// Stand-in for QuestPDF (see README.md): only the members ZalveRex calls.
using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>Library-wide settings.</summary>
public static class Settings
{
    /// <summary>The licence the application declares; the stand-in only keeps it.</summary>
    public static LicenseType? License { get; set; }
}
