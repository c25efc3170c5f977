using System.Windows.Media;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>One drink or dish on the bar till's grid, with its price and how many are in the sale.</summary>
public sealed class MenuTile(ProductDto product, decimal price, bool fromPrice, Brush accent, Brush tint) : Bindable
{
    private ImageSource? _picture;
    private decimal _count;

    public ProductDto Product { get; } = product;
    public string Name => Product.Name;
    public decimal Price { get; } = price;
    /// <summary>"from K ..." when the price depends on the choices made.</summary>
    public string PriceText => (fromPrice ? "from " : "") + $"K {Price:N2}";
    public Brush Accent { get; } = accent;
    public Brush Tint { get; } = tint;

    public ImageSource? Picture
    {
        get => _picture;
        set { Set(ref _picture, value); Raise(nameof(HasPicture)); }
    }
    public bool HasPicture => _picture is not null;

    public decimal Count
    {
        get => _count;
        set { Set(ref _count, value); Raise(nameof(InSale)); Raise(nameof(CountText)); }
    }
    public bool InSale => _count > 0;
    public string CountText => $"×{_count:0.##}";
}

/// <summary>A menu section on the left rail, with how many products it holds.</summary>
public sealed class CategoryChip(string name, int count, Brush accent, Brush tint) : Bindable
{
    private bool _isSelected;
    private ImageSource? _picture;

    public string Name { get; } = name;
    public int Count { get; } = count;
    public Brush Accent { get; } = accent;
    public Brush Tint { get; } = tint;
    public bool IsFavourites { get; init; }
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    public ImageSource? Picture { get => _picture; set => Set(ref _picture, value); }
}

/// <summary>×1, ×2 ... : how many the next tap adds.</summary>
public sealed class MultiplierChip(int value) : Bindable
{
    private bool _isSelected;
    public int Value { get; } = value;
    public string Text => $"×{Value}";
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
}

/// <summary>An area of tables that filters the open tabs ("All" shows every tab).</summary>
public sealed class AreaChip(string name) : Bindable
{
    private bool _isSelected;
    public string Name { get; } = name;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
}

/// <summary>An open tab as a card on the bar till's tab board.</summary>
public sealed class TabCard(TabSummaryDto summary, string? area) : Bindable
{
    private bool _isSelected;
    public TabSummaryDto Summary { get; } = summary;
    public string? Area { get; } = area;
    public string Title => Summary.Title ?? Summary.Name ?? Summary.TableName ?? $"{BarWords.TabTitle} {Summary.Number}";
    public string TotalText => $"K {Summary.Total:N2}";
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
}

/// <summary>The colours of the bar till's menu sections: each section keeps its own colour.</summary>
public static class BarColors
{
    private static readonly Color[] Palette =
    [
        Color.FromRgb(0xF2, 0x6B, 0x1D), Color.FromRgb(0x25, 0x63, 0xEB), Color.FromRgb(0x16, 0xA3, 0x4A),
        Color.FromRgb(0xDB, 0x27, 0x77), Color.FromRgb(0x7C, 0x3A, 0xED), Color.FromRgb(0x0E, 0x91, 0x9B),
        Color.FromRgb(0xCA, 0x8A, 0x04), Color.FromRgb(0xDC, 0x26, 0x26),
    ];

    private static readonly Color Neutral = Color.FromRgb(0x37, 0x41, 0x51);

    /// <summary>The section's strong colour (headings, tile edges); grey for no section.</summary>
    public static Brush Accent(string category) => Frozen(Pick(category));

    /// <summary>A pale wash of the section's colour, for tile backgrounds.</summary>
    public static Brush Tint(string category)
    {
        var c = Pick(category);
        return Frozen(Color.FromArgb(0x26, c.R, c.G, c.B));
    }

    /// <summary>A section's own picture; none are shipped, so the chip takes one from a product.</summary>
    public static ImageSource? Picture(string category) => null;

    /// <summary>Sections in name order, "Other" last.</summary>
    public static List<string> Order(IEnumerable<string> categories) =>
        categories.OrderBy(c => c == "Other").ThenBy(c => c, StringComparer.CurrentCultureIgnoreCase).ToList();

    private static Color Pick(string category)
    {
        if (string.IsNullOrWhiteSpace(category)) return Neutral;
        // A stable sum of the letters, so a section keeps its colour from one start to the next.
        var sum = category.ToUpperInvariant().Aggregate(0, (total, ch) => total + ch);
        return Palette[sum % Palette.Length];
    }

    private static SolidColorBrush Frozen(Color colour)
    {
        var brush = new SolidColorBrush(colour);
        brush.Freeze();
        return brush;
    }
}
