using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

public sealed class ProductLookupViewModel : ViewModelBase
{
    private const int MinSearchLength = 2;
    private readonly ProductsApiClient _productsApi;
    private readonly ProductImageCache? _images;
    private string _searchText;
    private CancellationTokenSource? _typingDelay;
    private ProductDto? _selected;

    public ObservableCollection<ProductDto> Results { get; } = new();

    /// <summary>
    /// How many items the picker shows before anything is typed: the most sold
    /// ones first, then the rest by name.
    /// </summary>
    private const int StartingCount = 20;

    /// <summary>
    /// The starting list, kept so clearing what is typed finds it again without
    /// another trip to the server.
    /// </summary>
    private List<ProductDto>? _starting;
    private bool _startingHasTop;

    public ObservableCollection<FrequentItem> Frequent { get; } = new();

    public bool HasFrequent => Frequent.Count > 0;

    /// <summary>
    /// Shows the starting list - the first page of the picker, before anything is
    /// typed (and again when what is typed is cleared). Only takes effect while
    /// nothing else has taken the list over and nothing is typed.
    /// </summary>
    private async Task ShowStartingListAsync()
    {
        // This is skipped when results were passed in at construction or a search has filled the
        // list.
        if (Results.Count > 0 || SearchText.Trim().Length > 0) return;

        try
        {
            // The list is built once and then reused, so products added or sold later are not
            // shown until the window is made again.
            if (_starting is null)
            {
                // Every item, with sales giving the top of the list to the ones
                // bought most - and with none bought yet, just by name. The top
                // of the list comes from the server: sales are counted there,
                // not worked out here.
                var all = (await _productsApi.GetProductsAsync())
                    .Where(p => p.IsActive)
                    .ToList();

                var top = new List<Guid>();
                if (_images is not null)
                {
                    try
                    {
                        // Up to 20 sale ranks are asked for, matching the list length, so a ranked
                        // item is never cut off by the Take.
                        var frequent = await _images.Api.GetFrequentAsync(StartingCount);
                        top = frequent.Select(p => p.Id).ToList();
                    }
                    catch (Exception)
                    {
                        // No server answer just leaves the list by name alone.
                    }
                }

                _startingHasTop = top.Count > 0;
                // Items in the top list come first in the server's order. For example, top [C, A]
                // gives C, A, then the rest by name. Ties at int.MaxValue fall back to name, and
                // only 20 are kept in all.
                _starting = all
                    .OrderBy(p => top.IndexOf(p.Id) is var rank && rank >= 0
                        ? rank
                        : int.MaxValue)
                    .ThenBy(p => p.Name)
                    .Take(StartingCount)
                    .ToList();
            }

            // The list may have moved on while the answer was on its way.
            if (Results.Count > 0 || SearchText.Trim().Length > 0) return;

            foreach (var product in _starting) Results.Add(product);

            ShowStatus(_starting.Count == 0
                ? "No products yet."
                : _startingHasTop
                    ? "The most sold first. Type to search all products."
                    : "Type to search all products.");
        }
        catch (Exception ex)
        {
            ShowError(Describe(ex));
        }
    }

    public async Task LoadFrequentAsync()
    {
        await ShowStartingListAsync();

        if (_images is null) return;

        try
        {
            // Only 10 tiles are asked for, a separate request from the 20 ranks used for the
            // starting list.
            var frequent = await _images.Api.GetFrequentAsync(10);

            Frequent.Clear();

            foreach (var product in frequent)
            {
                var item = new FrequentItem(product);
                Frequent.Add(item);
                // Each tile's picture loads without being awaited. Its own catch keeps a failure
                // from escaping.
                _ = item.LoadImageAsync(_images);
            }
        }
        catch (Exception)
        {
            // Nothing sold yet (or the list isn't there on an older server) just
            // leaves the panel empty - the cashier can still type a search.
        }

        // This is raised after a failed fetch too. Frequent then holds whatever it had before.
        OnPropertyChanged(nameof(HasFrequent));
    }


    public ProductLookupViewModel(ProductsApiClient productsApi, string searchText,
        IEnumerable<ProductDto>? initialResults = null, ProductImageCache? images = null)
    {
        _productsApi = productsApi;
        _images = images;
        _searchText = searchText;

        foreach (var product in initialResults ?? [])
            Results.Add(product);

        SearchCommand = new RelayCommand(async _ => await SearchAsync());
        ChooseCommand = new RelayCommand(p =>
        {
            if (p is ProductDto product) Selected = product;
            // A click with no product keeps the current selection, and Chosen fires only when
            // something is selected.
            if (Selected is not null) Chosen?.Invoke(Selected);
        });
    }
    public event Action<ProductDto>? Chosen;
    public ICommand SearchCommand { get; }
    public ICommand ChooseCommand { get; }

    /// <summary>
    /// Typing searches after a short pause; clearing it brings back the starting
    /// list.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetField(ref _searchText, value))
                SearchAfterPauseAsync();
        }
    }

    public ProductDto? Selected
    {
        get => _selected;
        set => SetField(ref _selected, value);
    }

    /// <summary>
    /// Waits for a short pause after the last keystroke so a fast typist doesn't
    /// trigger a search after every letter - and goes back to the starting list when
    /// what is typed has been cleared.
    /// </summary>
    private async Task SearchAfterPauseAsync()
    {
        _typingDelay?.Cancel();
        _typingDelay = new CancellationTokenSource();

        try
        {
            // For example, typing "br" quickly starts one search 300 ms after the "r", not one per
            // letter.
            await Task.Delay(300, _typingDelay.Token);
        }
        catch (TaskCanceledException)
        {
            return; // another keystroke came before the pause was over
        }

        var text = SearchText.Trim();

        // A single character, after trimming, does nothing: the old results stay until a second
        // character or a full clear.
        if (text.Length >= MinSearchLength)
            await SearchAsync();
        else if (text.Length == 0)
        {
            // Clearing the results first is needed, since ShowStartingListAsync does nothing while
            // results are present.
            Results.Clear();
            await ShowStartingListAsync();
        }
    }

    public async Task SearchAsync()
    {
        var searchText = SearchText.Trim();
        // An empty query returns before IsBusy is set, so the busy flag never sticks on.
        if (searchText.Length == 0) return;

        IsBusy = true;

        try
        {
            var results = (await _productsApi.GetProductsAsync(searchText))
                // The server also sends back items taken off the list, so they
                // stay out of this window, which puts items on the till.
                .Where(p => p.IsActive)
                .ToList();

            // Ignore a search that the user has already replaced with a new one.
            if (searchText != SearchText.Trim())
                return;

            Results.Clear();

            foreach (var product in results)
                Results.Add(product);

            ShowStatus(results.Count == 0 ? "No matching products." : $"{results.Count} found. Tap one to add it.");
        }
        catch (Exception ex)
        {
            ShowError(Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/// <summary>
/// One tile of the most sold items (see <see cref="ProductLookupViewModel.Frequent"/>),
/// its picture loaded on its own from the image cache.
/// </summary>
public sealed class FrequentItem : System.ComponentModel.INotifyPropertyChanged
{
    private BitmapImage? _image;

    public FrequentItem(ProductDto product) => Product = product;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public ProductDto Product { get; }
    public string Name => Product.Name;
    public string PriceText => $"K {Product.UnitPrice:N2}";
    public BitmapImage? Image
    {
        get => _image;
        private set
        {
            // The change is raised even for the same picture, since no check is made.
            _image = value;
            PropertyChanged?.Invoke(this,
                new System.ComponentModel.PropertyChangedEventArgs(nameof(Image)));
        }
    }

    public async Task LoadImageAsync(ProductImageCache images)
    {
        try
        {
            Image = await images.GetThumbnailAsync(Product.Id, Product.ImageVersion);
        }
        catch (Exception)
        {
            // No picture just leaves the tile without one.
        }
    }
}
