using System.Windows.Media;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>One line of the parts counter: name, compatibility, availability, price.</summary>
public sealed class PartRow(ProductDto product) : Bindable
{
    public ProductDto Product { get; } = product;

    public string Name => Product.Name;
    public string Group => Product.CategoryName ?? "";
    public string Brand => Product.AutoPart?.Brand ?? "";
    /// <summary>
    /// An empty or missing part number falls back to the SKU, so the row always shows some code to
    /// quote.
    /// </summary>
    public string PartNumber => Product.AutoPart?.PartNumber is { Length: > 0 } number ? number : Product.Sku;
    /// <summary>
    /// Blank when there is no OEM number, so the view shows nothing rather than a bare "OEM".
    /// </summary>
    public string OemText => Product.AutoPart?.OemNumber is { Length: > 0 } oem ? $"OEM {oem}" : "";

    /// <summary>Compatibility range, e.g. "Toyota Hilux 2016-2023", or "Universal" if unknown.</summary>
    public string FitsText => Product.AutoPart?.FitsSummary ?? "Universal";

    /// <summary>True when the part fits everything ("Universal" / no vehicle attached).</summary>
    public bool IsUniversal => Product.AutoPart?.Fitments is not { Count: > 0 };

    /// <summary>How stock reads at the counter: in stock, low, or out.</summary>
    public string StockText =>
        Product.IsService ? "Service"
        : Product.OnHand <= 0 ? "Out of stock"
        : Product.ReorderLevel is { } r && Product.OnHand <= r ? $"{Product.OnHand:0.##} (low)"
        : $"{Product.OnHand:0.##} in stock";

    /// <summary>Whether the stock reads as trouble (out, or down to the re-order level).</summary>
    public bool IsShort => !Product.IsService
        && (Product.OnHand <= 0 || (Product.ReorderLevel is { } r && Product.OnHand <= r));

    /// <summary>
    /// Unit price as the product carries it; the row does no rounding or tax of its own.
    /// </summary>
    public decimal Price => Product.UnitPrice;

    /// <summary>The part's initials, shown when it has no picture.</summary>
    public string Initials =>
        string.Concat(Product.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetterOrDigit(w[0])).Take(2).Select(w => char.ToUpperInvariant(w[0])));

    /// <summary>
    /// Null means no picture, and the tile shows the initials instead.
    /// </summary>
    private ImageSource? _picture;
    /// <summary>The part's picture (thumbnail), or null to show its initials instead.</summary>
    public ImageSource? Picture
    {
        get => _picture;
        // HasPicture is derived from the field, so it is raised here by hand or the initials would
        // stay on top of a newly loaded picture.
        set { Set(ref _picture, value); Raise(nameof(HasPicture)); }
    }
    public bool HasPicture => _picture is not null;

    /// <summary>How many are in this sale (for the "in sale" badge); 0 when not in the sale.</summary>
    private decimal _count;
    public decimal Count
    {
        get => _count;
        // InSale and InSaleText both read the count, so both are raised with it; setting 0 clears
        // the badge.
        set { Set(ref _count, value); Raise(nameof(InSale)); Raise(nameof(InSaleText)); }
    }

    /// <summary>Whether this part is in the current sale (a marked tile).</summary>
    public bool InSale => _count > 0;

    /// <summary>What the marked tile reads, e.g. "×2 in sale".</summary>
    public string InSaleText => $"×{_count:0.##} in sale";

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
}

/// <summary>A stock group (product category), counted for the left rail.</summary>
public sealed class PartGroup(string name, int count) : Bindable
{
    public string Name { get; } = name;
    public int Count { get; } = count;
    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
}
