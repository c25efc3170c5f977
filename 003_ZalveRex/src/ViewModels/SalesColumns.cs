using System.Linq;
using System.Windows;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// Which of the saleable item panel's columns this till shows, kept in the
/// till's own settings. The description and the amount column never hide.
/// Also holds whether long names wrap, whether the part-group bar shows, and
/// the remembered cart column widths.
/// </summary>
public sealed class SalesColumns : ViewModelBase
{
    public SalesColumns()
    {
    }

    // Column keys, as Settings stores them -- stable strings, so a hidden column
    // survives an upgrade that reorders the columns.
    public const string Picture = "Picture";
    public const string Brand = "Brand";
    public const string PartNo = "PartNo";
    public const string Fits = "Fits";
    public const string Stock = "Stock";
    public const string Price = "Price";
    public const string Units = "Units";
    public const string Discount = "Discount";
    public const string Tax = "Tax";
    public const string Amount = "Amount";

    /// <summary>
    /// Loaded once, when the instance is built. Every change after that is written back through
    /// this same object.
    /// </summary>
    private readonly TillSettings _settings = TillSettings.Load();

    public bool ShowPicture
    {
        get => Shown(Picture);
        set => Show(Picture, value);
    }
    public bool ShowBrand
    {
        get => Shown(Brand);
        set => Show(Brand, value);
    }
    public bool ShowPartNo
    {
        get => Shown(PartNo);
        set => Show(PartNo, value);
    }
    public bool ShowFits
    {
        get => Shown(Fits);
        set => Show(Fits, value);
    }
    public bool ShowStock
    {
        get => Shown(Stock);
        set => Show(Stock, value);
    }
    public bool ShowPrice
    {
        get => Shown(Price);
        set => Show(Price, value);
    }

    // A hidden column takes no width at all.

    public GridLength PictureWidth => ShowPicture ? new GridLength(52) : new GridLength(0);
    public GridLength BrandWidth => ShowBrand ? new GridLength(100) : new GridLength(0);
    public GridLength PartNoWidth => ShowPartNo ? new GridLength(140) : new GridLength(0);
    /// <summary>
    /// Star-sized, so it takes the width the fixed columns leave over rather than a pixel count.
    /// </summary>
    public GridLength FitsWidth => ShowFits ? new GridLength(1.4, GridUnitType.Star) : new GridLength(0);
    public GridLength StockWidth => ShowStock ? new GridLength(100) : new GridLength(0);
    public GridLength PriceWidth => ShowPrice ? new GridLength(96) : new GridLength(0);

    // Wrap the description instead of cutting it off with an ellipsis. Off
    // clips to one line with an ellipsis; on wraps the full text.
    public bool WrapNames
    {
        get => _settings.WrapNames;
        set
        {
            // Returning early on an unchanged value avoids a disk write and a change notification.
            if (_settings.WrapNames == value) return;
            _settings.WrapNames = value;
            _settings.SaveQuietly();
            OnPropertyChanged();
            OnPropertyChanged(nameof(NameWrapping));
            OnPropertyChanged(nameof(NameTrimming));
        }
    }

    public TextWrapping NameWrapping => WrapNames ? TextWrapping.Wrap : TextWrapping.NoWrap;
    public TextTrimming NameTrimming => WrapNames ? TextTrimming.None : TextTrimming.CharacterEllipsis;

    public bool ShowPartGroups
    {
        // Stored as a hide flag, so settings without the value default to false and the bar shows.
        get => !_settings.HidePartGroups;
        set
        {
            if (_settings.HidePartGroups == !value) return;
            _settings.HidePartGroups = !value;
            _settings.SaveQuietly();
            OnPropertyChanged();
            OnPropertyChanged(nameof(PartGroupsWidth));
        }
    }

    // The part-group bar's width, none when hidden.
    public GridLength PartGroupsWidth => ShowPartGroups ? new GridLength(240) : new GridLength(0);

    // Back to the defaults: every column shown, no remembered widths, names
    // clipped, groups shown.
    public void Reset()
    {
        _settings.HiddenColumns.Clear();
        _settings.CartWidths.Clear();
        _settings.WrapNames = false;
        _settings.HidePartGroups = false;
        _settings.SaveQuietly();
        // An empty property name tells WPF bindings that every property changed, so the whole
        // panel re-reads after a reset.
        OnPropertyChanged(string.Empty);
    }

    public bool IsShown(string column) => Shown(column);

    public void SetShown(string column, bool shown) => Show(column, shown);

    // The remembered width of a cart column, or null when none is saved.
    public double? CartWidth(string column) =>
        _settings.CartWidths.TryGetValue(column, out var w) ? w : null;

    // Rounded to a whole pixel; not saved until SaveCartWidths.
    public void RememberCartWidth(string column, double width) =>
        _settings.CartWidths[column] = System.Math.Round(width);

    public void SaveCartWidths() => _settings.SaveQuietly();

    private bool Shown(string column) => !_settings.HiddenColumns.Contains(column);

    private void Show(string column, bool shown)
    {
        // A request that changes nothing saves nothing and raises no notifications.
        if (Shown(column) == shown) return;
        // A column stays hidden while any copy of its key is in the list, so every copy is
        // removed, including duplicates already in the stored settings.
        if (shown) _settings.HiddenColumns.RemoveAll(c => c == column);
        else _settings.HiddenColumns.Add(column);
        _settings.SaveQuietly();
        // Every show flag and every width is raised together.
        foreach (var name in typeof(SalesColumns).GetProperties()
            .Select(p => p.Name)
            .Where(n => n.StartsWith("Show") || n.EndsWith("Width")))
            OnPropertyChanged(name);
    }
}
