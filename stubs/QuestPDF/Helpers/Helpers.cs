// Stand-in for QuestPDF (see README.md): only the members ZalveRex calls.
namespace QuestPDF.Helpers;

/// <summary>A page size in points.</summary>
public sealed class PageSize
{
    public PageSize(float width, float height)
    {
        Width = width;
        Height = height;
    }

    public float Width { get; }
    public float Height { get; }

    /// <summary>The same size with the long side across.</summary>
    public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
}

/// <summary>Standard paper sizes.</summary>
public static class PageSizes
{
    /// <summary>210 × 297 mm.</summary>
    public static PageSize A4 => new(210 * 72 / 25.4f, 297 * 72 / 25.4f);
}

/// <summary>Named colours as #RRGGBB strings (Material Design palette).</summary>
public static class Colors
{
    public const string White = "#FFFFFF";

    public static class Grey
    {
        public const string Lighten4 = "#F5F5F5";
        public const string Lighten3 = "#EEEEEE";
        public const string Lighten2 = "#E0E0E0";
        public const string Lighten1 = "#BDBDBD";
        public const string Medium = "#9E9E9E";
        public const string Darken1 = "#757575";
        public const string Darken2 = "#616161";
    }

    public static class Blue
    {
        public const string Darken2 = "#1976D2";
    }
}
