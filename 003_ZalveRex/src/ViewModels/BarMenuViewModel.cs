/*
 * Runs the bar till's touch menu and its board of open tabs over the shared till cart in
 * SalesViewModel. LoadAsync must run first: it fills the active product list, the favourites and
 * the section chips, and then Refresh rebuilds the tiles from the chosen section or the search.
 * Tapping a tile adds the current multiplier's quantity to the cart, and cart changes flow back as
 * per-tile counts. The tabs view loads open tabs with their table areas, filters them by area, and
 * hands the selected tab to the till to order for or pay. Thumbnails are cached per product and
 * shared by tiles and section chips.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;
using ZalveRex.Views;

namespace ZalveRex.ViewModels;

/// <summary>
/// Product tiles for the bar till.
/// Categories run down the left edge and a grid of drinks sits in the middle.
/// A second view shows the open bar tabs.</summary>
public sealed class BarMenuViewModel : ViewModelBase
{
    /// <summary>
    /// Name of the extra section built from top sellers; Refresh and LoadAsync compare _category
    /// against it to choose that pool.
    /// </summary>
    private const string FavouritesName = "Favourites";

    private readonly SalesViewModel _till;
    private readonly ProductsApiClient _products;
    private readonly ProductImageCache _images;
    private readonly BarApiClient _bar;
    /// <summary>
    /// LoadAsync writes this field directly rather than through the setter, so Refresh runs only
    /// once, at the end of the load.
    /// </summary>
    private string _category;
    private bool _showTabs;
    private string? _area;
    private TabCard? _selectedTab;

    /// <summary>
    /// Only active products, sorted by name; every tile, chip count and search draws from this
    /// list.
    /// </summary>
    private List<ProductDto> _all = [];
    /// <summary>
    /// Product ids in the order the frequent-sales call returned them; Refresh maps them back to
    /// _all.
    /// </summary>
    private List<Guid> _favourites = [];
    private string _search = "";
    /// <summary>
    /// Quantity for the next tile tap; Add resets it to 1.
    /// </summary>
    private int _multiplier = 1;
    private List<TabCard> _allTabs = [];
    /// <summary>
    /// Filled only while empty, so tables are fetched once and reused on later tab reloads.
    /// </summary>
    private Dictionary<Guid, string?> _tableAreas = [];
    /// <summary>
    /// Thumbnails keyed by product id, reused across refreshes by both tiles and section chips.
    /// </summary>
    private readonly Dictionary<Guid, ImageSource> _pictures = [];

    public ObservableCollection<CategoryChip> Categories { get; } = [];
    public ObservableCollection<MenuTile> Tiles { get; } = [];
    public ObservableCollection<MultiplierChip> Multipliers { get; } = [];

    public ObservableCollection<AreaChip> Areas { get; } = [];
    public ObservableCollection<TabCard> Tabs { get; } = [];

    public BarMenuViewModel(SalesViewModel till, ProductsApiClient products,
        ProductImageCache images, BarApiClient bar)
    {
        _till = till;
        _products = products;
        _images = images;
        _bar = bar;

        // Each command takes the tapped chip or tile as its parameter and ignores any other
        // parameter type.
        PickCategoryCommand = new RelayCommand(p =>
        {
            if (p is CategoryChip c) Category = c.Name;
        });
        AddTileCommand = new RelayCommand(p =>
        {
            // With multiplier 6 selected, one tap adds 6 of the product, and Add then sets the
            // multiplier back to 1.
            if (p is MenuTile t) Add(t, _multiplier);
        });
        AskQuantityCommand = new RelayCommand(p =>
        {
            if (p is MenuTile t) AskQuantity(t);
        });
        MultiplierCommand = new RelayCommand(p =>
        {
            if (p is MultiplierChip c) Multiplier = c.Value;
        });

        ShowMenuCommand = new RelayCommand(_ => ShowTabs = false);
        // The view switches first, and then the tabs reload, so the board is current each time it
        // opens.
        ShowTabsCommand = new RelayCommand(async _ => { ShowTabs = true; await LoadTabsAsync(); });
        RefreshTabsCommand = new RelayCommand(async _ => await LoadTabsAsync());
        PickAreaCommand = new RelayCommand(p => { if (p is AreaChip a) Area = a.Name; });
        SelectTabCommand = new RelayCommand(p => { if (p is TabCard t) SelectedTab = t; });
        OrderForTabCommand = new RelayCommand(async _ => await OrderForTabAsync());
        PayTabCommand = new RelayCommand(async _ => await PayTabAsync());

        // Chip 1 starts selected to match the initial _multiplier of 1.
        foreach (int m in new[] { 1, 2, 3, 6, 12 })
            Multipliers.Add(new MultiplierChip(m) { IsSelected = m == 1 });

        // Recounts when lines join or leave the cart, and also subscribes to each new line so
        // later changes, such as a quantity edit, update the tile counts.
        _till.Cart.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
                foreach (CartLine line in e.NewItems)
                    line.PropertyChanged += (_, _) => UpdateCounts();
            UpdateCounts();
        };
    }

    public ICommand PickCategoryCommand { get; }
    public ICommand AddTileCommand { get; }
    public ICommand AskQuantityCommand { get; }
    public ICommand MultiplierCommand { get; }

    /// <summary>Which section is showing.</summary>
    public string Category
    {
        get => _category;
        set
        {
            // SetField returns false when the value is unchanged, so picking the current section
            // again does nothing.
            if (!SetField(ref _category, value)) return;
            // Picking a section leaves any search behind.
            if (_search.Length > 0) { _search = ""; OnPropertyChanged(nameof(Search)); }
            Refresh();
        }
    }

    public string Search
    {
        get => _search;
        set
        {
            // A null search is stored as "" so later Trim and Length calls need no null check.
            if (!SetField(ref _search, value ?? "")) return;
            Refresh();     // typing searches every section at once
        }
    }

    /// <summary>
    /// A search overrides the section, so " gin " shows Matching "gin", and an empty search shows
    /// the section name.
    /// </summary>
    public string Heading => _search.Trim().Length > 0 ? $"Matching \"{_search.Trim()}\"" : _category ?? "";
    public Brush HeadingBrush => BarColors.Accent(_search.Trim().Length > 0 ? "" : _category ?? "");

    public bool IsEmpty => Tiles.Count == 0;
    /// <summary>
    /// An empty product list gets setup advice; otherwise an empty grid means the search matched
    /// nothing.
    /// </summary>
    public string EmptyText => _all.Count == 0
        ? "No products yet. Add drinks and food on Products (with a picture each), or add the sample products on Settings."
        : "Nothing matches. Clear the search (Esc).";

    public int Multiplier
    {
        get => _multiplier;
        set
        {
            if (!SetField(ref _multiplier, value)) return;
            // Highlights the chip whose value equals the new multiplier; a value not offered as a
            // chip leaves none highlighted.
            foreach (MultiplierChip chip in Multipliers)
                chip.IsSelected = chip.Value == value;
        }
    }

    // ---------------- loading ----------------

    public async Task LoadAsync()
    {
        try
        {
            var all = await _products.GetProductsAsync();
            _all = all.Where(p => p.IsActive)
                      .OrderBy(p => p.Name)
                      .ToList();
        }
        catch (Exception ex)
        {
            // On failure the previous products, chips and tiles stay as they were.
            ShowError($"Could not load the menu. {Describe(ex)}");
            return;
        }

        // The most frequently sold products; when they cannot be loaded
        // there are simply no favourites.
        try
        {
            // Asks for the 15 most frequently sold products through the image cache's Api.
            var frequent = await _images.Api.GetFrequentAsync(15);
            _favourites = frequent.Select(p => p.Id).ToList();
        }
        catch (Exception)
        {
            _favourites = [];
        }

        // Products without a category go under "Other"; Favourites is put first only when at least
        // one favourite loaded.
        var names = BarColors.Order(_all.Select(p => p.CategoryName ?? "Other").Distinct().ToList());
        if (_favourites.Count > 0) names.Insert(0, FavouritesName);

        Categories.Clear();
        foreach (string name in names)
        {
            int count = name == FavouritesName
                ? _favourites.Count
                : _all.Count(p => (p.CategoryName ?? "Other") == name);
            var chip = new CategoryChip(name, count, BarColors.Accent(name), BarColors.Tint(name))
                       { Picture = BarColors.Picture(name), IsFavourites = name == FavouritesName };
            Categories.Add(chip);

            // A section without a picture of its own takes its badge from a
            // product in it.
            if (chip.Picture is null && !chip.IsFavourites)
            {
                ProductDto? sample = _all.FirstOrDefault(p => (p.CategoryName ?? "Other") == name);
                // Started without awaiting; the chip shows the first product's thumbnail, in name
                // order, when it arrives.
                if (sample is not null) _ = LoadCategoryPictureAsync(chip, sample);
            }
        }

        // Keeps the previous section across reloads if it still exists; otherwise the first
        // section, or null when there are none.
        if (_category is null || !names.Contains(_category))
            _category = names.FirstOrDefault();
        // Raised by hand because the field was set without the setter.
        OnPropertyChanged(nameof(Category));

        Refresh();
        ShowStatus("");
    }

    private void Refresh()
    {
        string query = _search.Trim();

        IEnumerable<ProductDto> pool;
        // With no query the pool is the section: favourites keep sales order, and OfType drops ids
        // missing from _all. With a query, every product's name or SKU is matched, ignoring case.
        if (query.Length == 0)
            pool = _category == FavouritesName
                ? _favourites.Select(id => _all.FirstOrDefault(p => p.Id == id)).OfType<ProductDto>()
                : _all.Where(p => (p.CategoryName ?? "Other") == _category);
        else
            pool = _all.Where(p => p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                                || p.Sku.Contains(query, StringComparison.OrdinalIgnoreCase));

        Tiles.Clear();
        // At most 120 tiles are built.
        foreach (ProductDto p in pool.Take(120))
        {
            (decimal price, bool fromPrice) = _till.MenuPrice(p);
            var tile = new MenuTile(p, price, fromPrice, BarColors.Accent(p.CategoryName ?? ""), BarColors.Tint(p.CategoryName ?? ""));
            // A cached thumbnail is used at once; otherwise only products with an ImageVersion
            // load one in the background.
            if (_pictures.TryGetValue(p.Id, out var cached)) tile.Picture = cached;
            else if (p.ImageVersion.HasValue) _ = LoadPictureAsync(tile);
            Tiles.Add(tile);
        }

        // While searching, no section chip is highlighted.
        foreach (CategoryChip chip in Categories)
            chip.IsSelected = query.Length == 0 && chip.Name == _category;

        // New tiles start with their counts from the current cart.
        UpdateCounts();
        OnPropertyChanged(nameof(Heading));
        OnPropertyChanged(nameof(HeadingBrush));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyText));
    }

    private async Task LoadPictureAsync(MenuTile tile)
    {
        try
        {
            BitmapImage? image = await _images.GetThumbnailAsync(tile.Product.Id, tile.Product.ImageVersion);
            // The result is cached even when the tile has since left Tiles, so the next refresh
            // finds it.
            _pictures[tile.Product.Id] = image;
            tile.Picture = image;
        }
        catch (Exception) { /* no picture, the bottle shape stays */ }
    }

    private async Task LoadCategoryPictureAsync(CategoryChip chip, ProductDto product)
    {
        try
        {
            // Reuses a thumbnail a tile already loaded; otherwise fetches one and caches it for
            // the tiles.
            if (!_pictures.TryGetValue(product.Id, out ImageSource? image))
                _pictures[product.Id] = image = await _images.GetThumbnailAsync(product.Id, product.ImageVersion);
            chip.Picture = image;
        }
        catch (Exception) { /* the chip stays without a picture */ }
    }

    private void UpdateCounts()
    {
        // Only lines not from a tab count, summed per product: two lines of one beer with 2 and 3
        // give a count of 5, and tiles with no lines get 0.
        Dictionary<Guid, decimal> onSale = _till.Cart.Where(l => !l.IsFromTab)
            .GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));

        foreach (MenuTile tile in Tiles)
            tile.Count = onSale.GetValueOrDefault(tile.Product.Id);
    }

    private void Add(MenuTile tile, decimal quantity)
    {
        _till.AddFromMenu(tile.Product, quantity);
        // Runs after every add, typed quantities included, so a multiplier applies to one tap
        // only.
        Multiplier = 1;
    }

    /// <summary>Asks for the quantity by hand and adds that many.</summary>
    private void AskQuantity(MenuTile tile)
    {
        decimal? quantity = _till.AskMenuQuantity(tile.Product.Name);
        // A cancelled prompt (null) or a quantity of zero or less adds nothing.
        if (quantity is > 0) Add(tile, quantity.Value);
    }

    /// <summary>When a search has landed on a single product, Return puts it on
    /// the sale, the way scanning its barcode would.</summary>
    public bool AddOnlyMatch()
    {
        // Acts only when a non-empty search leaves exactly one tile.
        if (_search.Trim().Length == 0 || Tiles.Count != 1) return false;
        Add(Tiles[0], _multiplier);
        // Clearing through the setter refreshes the grid back to the current section.
        Search = "";
        return true;
    }

    // ---------------- Tabs (open bar tabs) ----------------

    public ICommand ShowMenuCommand { get; }
    public ICommand ShowTabsCommand { get; }
    public ICommand RefreshTabsCommand { get; }
    public ICommand PickAreaCommand { get; }
    public ICommand SelectTabCommand { get; }
    public ICommand OrderForTabCommand { get; }
    public ICommand PayTabCommand { get; }

    public bool ShowTabs
    {
        get => _showTabs;
        set
        {
            if (!SetField(ref _showTabs, value)) return;
            OnPropertyChanged(nameof(ShowMenu));
        }
    }

    public bool ShowMenu => !_showTabs;

    public string? Area
    {
        get => _area;
        set
        {
            if (!SetField(ref _area, value)) return;
            FilterTabs();
        }
    }

    public TabCard? SelectedTab
    {
        get => _selectedTab;
        set
        {
            // The old card is cleared before the new one is marked, so at most one card shows as
            // selected.
            if (_selectedTab != null) _selectedTab.IsSelected = false;
            SetField(ref _selectedTab, value);
            if (value != null) value.IsSelected = true;
            OnPropertyChanged(nameof(HasSelectedTab));
            OnPropertyChanged(nameof(SelectedTabText));
        }
    }

    public bool HasSelectedTab => _selectedTab != null;
    public string SelectedTabText => _selectedTab is { } t ? $"{t.Title}: {t.TotalText}" : BarWords.ChooseATab;

    /// <summary>
    /// For example, 3 tabs totalling 45.5 read "3 open · K 45.50 not paid yet".
    /// </summary>
    public string TabsSummary => _allTabs.Count == 0
        ? BarWords.NoOpenTabsShort
        : $"{_allTabs.Count} open · K {_allTabs.Sum(t => t.Summary.Total):N2} not paid yet";

    public bool HasNoTabs => Tabs.Count == 0;

    /// <summary>Loads the open tabs with the areas of their tables, keeping the
    /// selected tab when it is still open.</summary>
    public async Task LoadTabsAsync()
    {
        try
        {
            // The cards are rebuilt below, so the selection is remembered by tab id rather than by
            // card.
            Guid? keep = _selectedTab?.Summary.Id;

            if (_tableAreas.Count == 0)
                _tableAreas = (await _bar.GetTablesAsync()).ToDictionary(t => t.Id, t => t.Area);

            _allTabs = (await _bar.GetOpenTabsAsync())
                .OrderBy(t => t.OpenedAt)
                .Select(t => new TabCard(t, t.TableId is { } id ? _tableAreas.GetValueOrDefault(id) : null))
                .ToList();

            var areas = _allTabs.Select(t => t.Area ?? "Counter").Distinct().OrderBy(a => a).ToList();
            Areas.Clear();
            // The "All" chip comes first and is selected when no specific area is chosen.
            Areas.Add(new AreaChip("All") { IsSelected = _area is null or "All" });
            foreach (string a in areas)
                Areas.Add(new AreaChip(a) { IsSelected = a == _area });
            // If the chosen area no longer has tabs, the filter falls back to all; FilterTabs then
            // fixes the chip highlight.
            if (_area is not (null or "All") && !areas.Contains(_area)) _area = null;

            FilterTabs();
            // Reselects the same tab if it is still shown, or clears the selection, since no card
            // matches a null or missing id.
            SelectedTab = Tabs.FirstOrDefault(t => t.Summary.Id == keep);

            OnPropertyChanged(nameof(TabsSummary));
            ShowStatus("");
        }
        catch (Exception ex)
        {
            ShowError($"Could not load the tabs. {Describe(ex)}");
        }
    }

    private void FilterTabs()
    {
        Tabs.Clear();
        // A null or "All" area shows every tab; otherwise "Counter" stands for tabs without an
        // area.
        foreach (TabCard t in _allTabs.Where(t => _area is null or "All" || (t.Area ?? "Counter") == _area))
            Tabs.Add(t);
        foreach (AreaChip chip in Areas)
            chip.IsSelected = chip.Name == (_area ?? "All");
        OnPropertyChanged(nameof(HasNoTabs));
    }

    private async Task OrderForTabAsync()
    {
        if (_selectedTab is null) return;
        // Switches back to the menu only when the till reports success.
        if (await _till.OrderForTabAsync(_selectedTab.Summary.Id))
            ShowTabs = false;
    }

    private async Task PayTabAsync()
    {
        if (_selectedTab is null) return;
        // As with ordering, a failed or declined payment leaves the tabs board open.
        if (await _till.PayTabFromBoardAsync(_selectedTab.Summary.Id))
            ShowTabs = false;
    }
}
