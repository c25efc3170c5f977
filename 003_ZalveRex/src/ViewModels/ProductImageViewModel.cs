using System.Windows.Input;
using System.Windows.Media.Imaging;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// Backs the customer-facing image window: the selected item, its price and, above
/// all, its picture.
/// </summary>
public sealed class ProductImageViewModel : ViewModelBase
{
    private readonly ProductImageCache _images;
    private int _request;
    private string _name = "";
    private string _priceText = "";
    private BitmapImage? _image;
    private string _message = "Select an item to see its picture.";
    private string _details = "";
    private ICommand? _togglePriceCommand;
    private bool _showPrice = TillSettings.Load().PictureWindowPrice;

    public ProductImageViewModel(ProductImageCache images)
    {
        _images = images;
    }

    public string Name
    {
        get => _name;
        private set => SetField(ref _name, value);
    }

    public string PriceText
    {
        get => _priceText;
        private set => SetField(ref _priceText, value);
    }

    /// <summary>
    /// Whether the price is shown in the window (the cashier's choice, remembered
    /// for next time in <see cref="TillSettings"/>).
    /// </summary>
    public bool ShowPrice
    {
        get => _showPrice;
        private set
        {
            if (!SetField(ref _showPrice, value)) return;

            OnPropertyChanged(nameof(PriceButtonText));

            // The settings are loaded fresh before saving, so other values changed since the
            // window opened are kept. Any failure to save is swallowed.
            var settings = TillSettings.Load();
            settings.PictureWindowPrice = value;
            settings.SaveQuietly();
        }
    }

    /// <summary>What the show/hide button under the picture says right now.</summary>
    public string PriceButtonText => ShowPrice ? "Hide price" : "Show price";

    /// <summary>The show/hide button under the picture.</summary>
    public ICommand TogglePriceCommand => _togglePriceCommand ??=
        new RelayCommand(_ => ShowPrice = !ShowPrice);

    public BitmapImage? Image
    {
        get => _image;
        private set
        {
            if (SetField(ref _image, value)) OnPropertyChanged(nameof(HasImage));
        }
    }

    public bool HasImage => Image is not null;

    /// <summary>
    /// The extra facts typed about the item (brand, part number, OEM and the
    /// vehicles it fits) - empty when there are none, which is true of most
    /// items: it is only car parts that carry them.
    /// </summary>
    public string Details
    {
        get => _details;
        private set
        {
            if (SetField(ref _details, value)) OnPropertyChanged(nameof(HasDetails));
        }
    }

    public bool HasDetails => Details.Length > 0;

    /// <summary>
    /// The facts about a car part, one to a line, skipping what it does not have
    /// (the vehicles it fits always get a line, "universal" when none are given).
    /// Empty for an item that is not a car part.
    /// </summary>
    public static string DescribeProduct(ProductDto product)
    {
        var part = product.AutoPart;
        if (part is null) return "";

        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(part.Brand)) lines.Add("Brand: " + part.Brand);
        if (!string.IsNullOrWhiteSpace(part.PartNumber)) lines.Add("Part no: " + part.PartNumber);
        if (!string.IsNullOrWhiteSpace(part.OemNumber)) lines.Add("OEM: " + part.OemNumber);
        // The fits line is always present, so every car part gives at least one line.
        lines.Add(part.Fitments is { Count: > 0 } fits
            ? "Fits: " + string.Join(", ", fits.Select(f => f.DisplayText))
            : "Fits: universal");
        return string.Join("\n", lines);
    }

    public string Message
    {
        get => _message;
        private set => SetField(ref _message, value);
    }

    /// <summary>
    /// Shows <paramref name="name"/> (and its price, when it has one) with the picture
    /// stored under <paramref name="imageVersion"/>, loading it if needed. With no
    /// <paramref name="productId"/> the window shows just the name and price, with no
    /// picture or details, and the standby message.
    /// </summary>
    public async Task ShowAsync(Guid? productId, string name, decimal? price, long? imageVersion,
        string details = "")
    {
        // Each call takes a new number. An answer that arrives for an older number is dropped, so
        // a slow picture never overwrites a later selection.
        var request = ++_request;

        Name = name;
        // The extra facts are shown only together with an item.
        Details = productId is null ? "" : details;
        // For example, a price of 1234.5 shows as "K 1,234.50", formatted with the current
        // culture.
        PriceText = price is null ? "" : $"K {price:N2}";

        if (productId is null)
        {
            Image = null;
            Message = "Select an item to see its picture.";
            return;
        }

        // With no image version, no picture is stored, so the cache is not asked.
        if (imageVersion is null)
        {
            Image = null;
            Message = "No picture for this item.";
            return;
        }

        Message = "Loading picture...";

        try
        {
            var picture = await _images.GetImageAsync(productId.Value, imageVersion);

            // A newer selection replaced this one while the picture loaded.
            if (request != _request) return;

            Image = picture;
            Message = picture is null ? "No picture for this item." : "";
        }
        catch (Exception ex)
        {
            // A failure for a replaced selection is dropped too, so it cannot show an error over
            // the newer item.
            if (request != _request) return;

            Image = null;
            Message = "Could not load the picture. " + Describe(ex);
        }
    }
}
