using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

internal static class CartLineExtensions
{
    /// <summary>
    /// This sets the quantity on the same line and hands that line back, so no copy is made.
    /// </summary>
    public static CartLine WithQuantity(this CartLine line, decimal quantity) { line.Quantity = quantity; return line; }
}

/// <summary>
/// The scan tab: a box that scans AND types. The cashier types what it reads, "38484" or
/// "cotton reel", and matching products are offered on every change of the text, so an assistant
/// can already reach for the item while the cashier is still finishing. Pressing Enter takes an
/// exact barcode or number, else the item under the highlight, and asks the server when nothing matches.
/// </summary>
public sealed class ScanLaneViewModel : ViewModelBase
{
    private const int MaxSuggestions = 6;

    private readonly SalesViewModel _till;
    private readonly ProductsApiClient _products;

    private decimal? _quantity;
    private bool _showKeyboard;
    private int _highlight;
    private bool _hasLoaded;

    /// <summary>The catalogue parked on this till, so the suggestions answer without waiting on the network.</summary>
    private List<ProductDto> _all = [];
    private List<ProductDto> _found = [];

    private string _text = "";

    public ScanLaneViewModel(SalesViewModel till, ProductsApiClient products)
    {
        _till = till;
        _products = products;

        KeyCommand = new RelayCommand(p => { if (p is string key) Text += key; });
        BackCommand = new RelayCommand(_ => { if (_text.Length > 0) Text = _text[..^1]; });
        ClearCommand = new RelayCommand(_ => { Text = ""; Quantity = null; });
        // This never adds a leading space or a second space in a row.
        SpaceCommand = new RelayCommand(_ => { if (_text.Length > 0 && !_text.EndsWith(' ')) Text += " "; });
        EnterCommand = new RelayCommand(async _ => await EnterAsync());
        TimesCommand = new RelayCommand(_ => SetQuantity());
        ToggleKeyboardCommand = new RelayCommand(_ => ShowKeyboard = !ShowKeyboard);
        PickCommand = new RelayCommand(p => { if (p is ScanSuggestion s) Add(s.Product); });

        // ShowsPad reads the settings again on each change, so the pad follows Settings without a
        // restart.
        TillSettings.Changed += () => OnPropertyChanged(nameof(ShowsPad));
    }

    public IReadOnlyList<IReadOnlyList<string>> KeyboardRows { get; } = new[] { "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM" }
        .Select(row => (IReadOnlyList<string>)row.Select(c => c.ToString()).ToList()).ToList();

    public ObservableCollection<ScanSuggestion> Suggestions { get; } = [];

    public ICommand KeyCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand SpaceCommand { get; }
    public ICommand EnterCommand { get; }
    public ICommand TimesCommand { get; }
    public ICommand ToggleKeyboardCommand { get; }
    public ICommand PickCommand { get; }

    /// <summary>The first catalogue load has finished, so a box with nothing in it is a real answer rather than a slow network.</summary>
    public bool HasLoaded => _hasLoaded;
    /// <summary>What has been read or typed.</summary>
    public string Text
    {
        get => _text;
        // Leading spaces are dropped, and SetField returns false when nothing changed, so an
        // unchanged value skips the catalogue search.
        set { if (!SetField(ref _text, (value ?? "").TrimStart())) return; Refresh(); }
    }

    /// <summary>The quantity the cashier set with × ahead of scanning or choosing the item.</summary>
    public decimal? Quantity { get => _quantity; private set { if (!SetField(ref _quantity, value)) return; OnPropertyChanged(nameof(HasQuantity)); OnPropertyChanged(nameof(QuantityText)); } }
    /// <summary>
    /// Trailing zeros are dropped, so 2.500 shows as "2.5 ×".
    /// </summary>
    public string QuantityText => $"{_quantity:0.###} ×";
    public bool HasQuantity => _quantity is not null;
    public bool HasText => _text.Length > 0;
    public bool NoText => _text.Length == 0;
    public bool ShowKeyboard { get => _showKeyboard; set { if (!SetField(ref _showKeyboard, value)) return; OnPropertyChanged(nameof(KeyboardButtonText)); } }
    public string KeyboardButtonText => _showKeyboard ? "Hide" : "ABC";
    /// <summary>The on-screen keys card: shown only when Settings asks for it. A till with a scanner keeps it off.</summary>
    public bool ShowsPad => TillSettings.Load().OnScreenKeys != "Off";

    /// <summary>
    /// Trim keeps a box holding only spaces from showing the list.
    /// </summary>
    public bool ShowSuggestions => _text.Trim().Length > 0 && _found.Count > 0;

    /// <summary>The cashier typed something the till knows nothing about AND the catalogue is loaded, so "no item found" is the truth.</summary>
    public bool NoMatch => _text.Trim().Length > 0 && _found.Count == 0 && _hasLoaded;

    public string NoMatchText => $"Nothing matches \"{_text.Trim()}\". Press Enter to look it up on the server, or check the number.";

    public string SuggestHint => _found.Count > MaxSuggestions
        ? $"{_found.Count} found: keep typing to narrow down. Enter takes the highlighted one."
        : "Tap one, or Enter takes the highlighted one (↑ ↓ to choose).";

    /// <summary>The till's parked catalogue, ordered by name, so the very first letters answer from memory.</summary>
    public async Task LoadAsync()
    {
        try
        {
            var all = await _products.GetProductsAsync();
            _all = all.Where(p => p.IsActive).OrderBy(p => p.Name).ToList();
            // The flag is set before Refresh so NoMatch can turn true in the same pass.
            _hasLoaded = true;
            Refresh();
        }
        catch (Exception ex)
        {
            // After a failure the flag stays false, so NoMatch never claims "nothing found". Enter
            // still reaches the server because the suggestions stay empty.
            _till.ScanMessage("Could not load the products for suggestions. " + Describe(ex), true);
        }
    }

    public void Move(int delta)
    {
        if (Suggestions.Count == 0) return;
        // The highlight stops at either end instead of wrapping.
        _highlight = Math.Clamp(_highlight + delta, 0, Suggestions.Count - 1);
        for (var i = 0; i < Suggestions.Count; i++) Suggestions[i].IsHighlighted = i == _highlight;
    }

    /// <summary>"2×" ahead of a scan sets the quantity the next item is taken at. One boxed item costs one swipe instead of five.</summary>
    public void SetQuantity()
    {
        // A comma is read as a decimal point and parsing uses the invariant culture, so "2,5" and
        // "2.5" both give 2.5. Only values above 0 and up to 9999 are taken, rounded to three
        // places, so 1.23456 becomes 1.235.
        if (decimal.TryParse(_text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var quantity) && quantity > 0 && quantity <= 9999)
        {
            Quantity = decimal.Round(quantity, 3);
            Text = "";
            _till.ScanMessage($"Quantity {Quantity:0.###}: now scan or choose the item.", false);
        }
        else _till.ScanMessage("Type the quantity first, then × (or *).", true);
    }

    public async Task EnterAsync()
    {
        var text = _text.Trim();
        if (text.Length == 0) return;

        // A barcode or a product number is unmistakable: ring it up and clear the box.
        var exact = _all.Where(p => Same(p.Barcode, text) || Same(p.Sku, text)
            || (long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && p.ProductNumber == n && text.Length <= 6)).ToList();
        if (exact.Count == 1)
        {
            Add(exact[0]);
            return;
        }

        // Otherwise Enter takes what the cashier can already see, and only asks the server when there is nothing to take.
        if (Suggestions.Count > 0)
        {
            // The highlight is clamped again so a stale index can never read past the list.
            Add(Suggestions[Math.Clamp(_highlight, 0, Suggestions.Count - 1)].Product);
            return;
        }

        // The quantity is kept here because the next two lines clear the box and reset Quantity to
        // null before the server is asked.
        var quantity = _quantity;
        Text = "";
        Quantity = null;
        var itemsBefore = _till.Cart.Sum(l => l.Quantity);
        await _till.ScanAsync(text);

        // The quantity goes on the line it just rang up, not on a line that was already there.
        if (quantity is { } q && q != 1 && _till.Cart.Sum(l => l.Quantity) == itemsBefore + 1 && _till.SelectedLine is { } last)
            last.Quantity += q - 1;
    }

    private void Add(ProductDto product)
    {
        // With no quantity set, the item is taken once.
        _till.AddFromMenu(product, _quantity ?? 1);
        Quantity = null;
        Text = "";
    }

    private void Refresh()
    {
        var needle = _text.Trim().ToLowerInvariant();
        _found = needle.Length == 0 ? [] : Find(needle);

        Suggestions.Clear();
        // Only the first six are shown, while _found keeps the full count for SuggestHint.
        foreach (var product in _found.Take(MaxSuggestions)) Suggestions.Add(new ScanSuggestion(product));
        // Every change of text puts the highlight back on the first offer.
        _highlight = 0;
        if (Suggestions.Count > 0) Suggestions[0].IsHighlighted = true;

        OnPropertyChanged(nameof(HasText));
        OnPropertyChanged(nameof(NoText));
        OnPropertyChanged(nameof(ShowSuggestions));
        OnPropertyChanged(nameof(NoMatch));
        OnPropertyChanged(nameof(NoMatchText));
        OnPropertyChanged(nameof(SuggestHint));
    }

    /// <summary>Digits are a barcode, a product number or part of a product code: an exact number or barcode is served first, the rest follow by name. Words match by word start, so "bag" never drags in "package": every typed word has to start a word of the name or the product code, and names starting with the first word come first.</summary>
    private List<ProductDto> Find(string text)
    {
        // Digits match anywhere in a barcode or code but only at the start of the product number.
        // An exact number or barcode sorts to the top, because OrderByDescending puts true before
        // false.
        if (text.All(char.IsDigit))
            return _all.Where(p => (p.Barcode?.Contains(text, StringComparison.Ordinal) ?? false)
                || p.ProductNumber.ToString(CultureInfo.InvariantCulture).StartsWith(text, StringComparison.Ordinal)
                || p.Sku.Contains(text, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(p => p.ProductNumber.ToString(CultureInfo.InvariantCulture) == text || p.Barcode == text)
                .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();

        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return _all.Where(p =>
        {
            // The name is lowered here because words were lowered in Refresh, and StartsWith below
            // is ordinal.
            var name = p.Name.ToLowerInvariant().Split([' ', '-', ',', '(', ')', '/'], StringSplitOptions.RemoveEmptyEntries);
            return words.All(w => name.Any(n => n.StartsWith(w, StringComparison.Ordinal))
                || p.Sku.StartsWith(w, StringComparison.OrdinalIgnoreCase));
        }).OrderBy(p => p.Name.StartsWith(words[0], StringComparison.OrdinalIgnoreCase) ? 0 : 1)
          .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The stored code is trimmed and compared ignoring case. The typed text is already trimmed by
    /// EnterAsync.
    /// </summary>
    private static bool Same(string? a, string b) => a is not null && string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);
}

/// <summary>One offered product: its name and what it is, with the highlight the cashier can move with the keys.</summary>
public sealed class ScanSuggestion(ProductDto product) : Bindable
{
    private bool _isHighlighted;

    public ProductDto Product { get; } = product;
    public string Name => Product.Name;
    public string Codes => $"#{Product.ProductNumber}" + (string.IsNullOrWhiteSpace(Product.Barcode) ? "" : "  ·  " + Product.Barcode);
    public string PriceText => $"K {Product.UnitPrice:N2}";
    public bool IsHighlighted { get => _isHighlighted; set => Set(ref _isHighlighted, value); }
}
