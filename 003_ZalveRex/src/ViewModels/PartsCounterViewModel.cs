using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// The parts counter: a screen built for fitting a car rather than scanning one.
/// You choose the make and model once, pick a group on the left, and only the parts
/// that fit that car appear in the list. Pressing Enter on the search line still
/// works the way a scanner expects.
/// </summary>
public sealed class PartsCounterViewModel : ViewModelBase
{
    public const string AnyMake = "Any make";

    public const string AnyModel = "Any model";

    private const string AllParts = "All parts";

    /// <summary>At most this many rows are shown in the list.</summary>
    private const int MaxRows = 200;

    private readonly SalesViewModel _till;
    private readonly ProductsApiClient _products;
    private readonly ProductImageCache _images;
    private readonly AutoShopApiClient? _autoShop;

    public PartsCounterViewModel(
        SalesViewModel till,
        ProductsApiClient products,
        ProductImageCache images,
        AutoShopApiClient? autoShop)
    {
        _till = till;
        _products = products;
        _images = images;
        _autoShop = autoShop;

        FindPlateCommand = new RelayCommand(async _ => await FindPlateAsync());
        SaveCarCommand = new RelayCommand(async _ => await SaveCarAsync());
        PickGroupCommand = new RelayCommand(p => { if (p is PartGroup g) Group = g.Name; });
        AddRowCommand = new RelayCommand(p => { if (p is PartRow r) Add(r.Product); });
        AddSelectedCommand = new RelayCommand(_ => { if (_selected is { } r) Add(r.Product); });
        // Clicking the part opens it in the bigger picture window.
        ShowProductPhotoCommand = new RelayCommand(_ => { if (_selected is { } r) _till.ShowProductPhoto(r.Product, open: true); });
        ClearVehicleCommand = new RelayCommand(_ => ClearCar());

        // The counts on each row track the sale, so every change to the screen keeps them current.
        _till.Cart.CollectionChanged += (_, e) =>
        {
            // Lines added to the sale get their own change handler, so a quantity edit on an
            // existing line updates the counts too, not only adding or removing lines.
            if (e.NewItems is not null)
                foreach (CartLine line in e.NewItems)
                    line.PropertyChanged += (_, _) => UpdateCounts();
            UpdateCounts();
        };
    }

    public ICommand PickGroupCommand { get; }
    public ICommand AddRowCommand { get; }
    public ICommand AddSelectedCommand { get; }

    /// <summary>Shows the selected part in the bigger picture window.</summary>
    public ICommand ShowProductPhotoCommand { get; }

    /// <summary>Whether the on-demand picture window has been opened yet.</summary>
    public bool HasPictureWindow => _till.HasPictureWindow;

    public ICommand ClearVehicleCommand { get; }
    public ICommand FindPlateCommand { get; }
    public ICommand SaveCarCommand { get; }
    public bool HasPlates => _autoShop is not null;

    public string Plate
    {
        get => _plate;
        set
        {
            // Any edit to the plate clears the message from the last lookup, which belonged to the
            // old text.
            if (!SetField(ref _plate, value ?? "")) return;
            PlateInfo = "";
            _carYear = null;
            OnPropertyChanged(nameof(CanSaveCar));
        }
    }

    public string PlateInfo
    {
        get => _plateInfo;
        private set => SetField(ref _plateInfo, value);
    }

    /// <summary>
    /// A car can only be saved once there is a plate of at least two letters or digits and a make
    /// has been chosen.
    /// </summary>
    public bool CanSaveCar => HasPlates
        && AutoShopApiClient.Normalize(_plate).Length >= 2
        && HasVehicle;

    /// <summary>The plate on the current invoice, if one has been typed.</summary>
    public string? PlateForSale =>
        AutoShopApiClient.Normalize(_plate).Length >= 2 ? _plate.Trim().ToUpperInvariant() : null;

    public void ClearCar()
    {
        // The field is set directly, so the Plate setter does not run; PlateInfo and the property
        // change are raised separately below.
        _plate = "";
        _carYear = null;
        PlateInfo = "";
        OnPropertyChanged(nameof(Plate));
        // Going back to Any make also resets the model and refreshes the parts list through the
        // Make setter.
        Make = AnyMake;
        OnPropertyChanged(nameof(CanSaveCar));
    }

    private async Task FindPlateAsync()
    {
        if (_autoShop is null) return;

        string plate = _plate.Trim();
        if (AutoShopApiClient.Normalize(plate).Length < 2)
        {
            PlateInfo = "Type the number plate, then press Enter.";
            return;
        }

        try
        {
            CustomerVehicleDto? car = await _autoShop.FindCarAsync(plate);
            if (car is null)
            {
                _carYear = null;
                PlateInfo = "New car. Choose the make and model, then Save car.";
                OnPropertyChanged(nameof(CanSaveCar));
                return;
            }

            // The plate as the server stores it replaces what was typed.
            _plate = car.Plate;
            OnPropertyChanged(nameof(Plate));
            _carYear = car.Year;
            UseCar(car.Make, car.Model);
            // The customer is only changed when the saved car is linked to one.
            if (car.CustomerId is { } customerId) _till.SelectCustomer(customerId);
            PlateInfo = car.CarText + (car.CustomerName is null ? "" : $" · {car.CustomerName}");
            OnPropertyChanged(nameof(CanSaveCar));
        }
        catch (Exception ex)
        {
            PlateInfo = $"Could not look up the plate. {Describe(ex)}";
        }
    }

    private async Task SaveCarAsync()
    {
        if (_autoShop is null || !CanSaveCar) return;

        try
        {
            CustomerVehicleDto car = await _autoShop.SaveCarAsync(_plate, new SaveCustomerVehicleDto(
                _make,
                _model == AnyModel ? null : _model,
                _carYear,
                _till.SelectedCustomer.Id,
                null));
            _plate = car.Plate;
            OnPropertyChanged(nameof(Plate));
            PlateInfo = $"Saved: {car.CarText}" + (car.CustomerName is null ? "" : $" · {car.CustomerName}");
        }
        catch (Exception ex)
        {
            PlateInfo = $"Could not save the car. {Describe(ex)}";
        }
    }

    /// <summary>Selects the make and model of a car found by its plate, adding either to the lists if no part lists it yet.</summary>
    private void UseCar(string make, string model)
    {
        string? chosenMake = Makes.FirstOrDefault(m => Same(m, make));
        if (chosenMake is null)
        {
            chosenMake = make.Trim();
            // The flag stops the Make setter from reacting while the list changes, in case the
            // list control writes its selection back mid-change.
            _filling = true;
            Makes.Add(chosenMake);
            _filling = false;
        }
        Make = chosenMake;
        // If the make could not be selected, the model is left alone, since the model list belongs
        // to whichever make is current.
        if (_make != chosenMake || string.IsNullOrWhiteSpace(model)) return;

        string? chosenModel = Models.FirstOrDefault(m => Same(m, model));
        if (chosenModel is null)
        {
            chosenModel = model.Trim();
            _filling = true;
            Models.Add(chosenModel);
            _filling = false;
            // HasModels depends on the model count, and adding here bypasses FillModels, which is
            // what normally raises it.
            OnPropertyChanged(nameof(HasModels));
        }
        Model = chosenModel;
    }

    public SalesColumns Columns => _till.Columns;

    /// <summary>Parts a carwash has actually stocked, with the quantity at each site. Only the
    /// parts counter shows this: it is the screen where someone is asking for a part for a car.</summary>
    public ObservableCollection<ShopStockDto> ShopStock { get; } = [];

    /// <summary>Stock against a product rarely changes while the cashier is looking at it, but the
    /// reply still has to be checked against the part that is selected when it arrives: the
    /// cashier may have moved on, or the server may be slow, and the panel must never show
    /// quantities somewhere else.</summary>
    private async Task LoadShopStockAsync(Guid productId)
    {
        ShopStock.Clear();
        OnPropertyChanged(nameof(HasShopStock));
        if (_autoShop is null) return;

        // Wait a beat first, so scrolling through the rows does not send one request per
        // row. Only the part that stopped here is worth asking about, and a request
        // for any other part is thrown away anyway.
        await Task.Delay(250);
        // The cashier may have selected another part during the delay; the check is repeated after
        // the reply because the request itself can take long enough for the selection to move
        // again.
        if (_selected?.Product.Id != productId) return;

        try
        {
            IReadOnlyList<ShopStockDto> stock = await _autoShop.GetStockByShopAsync(productId);
            // Quantities are only shown for the part that is still selected when the reply lands,
            // so a slow reply for an earlier part is dropped here.
            if (_selected?.Product.Id != productId) return;

            ShopStock.Clear();
            foreach (ShopStockDto row in stock) ShopStock.Add(row);
            OnPropertyChanged(nameof(HasShopStock));
        }
        catch (Exception)
        {
            // The panel just stays empty until the part changes again.
        }
    }

    /// <summary>
    /// The panel only appears when there is more than one stock row; a single row or none keeps it
    /// hidden.
    /// </summary>
    public bool HasShopStock => ShopStock.Count > 1;

    public ObservableCollection<string> Makes { get; } = [AnyMake];
    public ObservableCollection<string> Models { get; } = [AnyModel];

    /// <summary>The sub menu on the left, worked out from the list of parts as it is searched and fitted.</summary>
    public ObservableCollection<PartGroup> Groups { get; } = [];

    /// <summary>The parts on the right, already limited to this car, the text and the chosen group.</summary>
    public ObservableCollection<PartRow> Rows { get; } = [];

    /// <summary>The cars this part fits, shown in the details panel.</summary>
    public ObservableCollection<string> SelectedFits { get; } = [];

    /// <summary>Other suppliers' parts with the same number, so nothing has to stay out of stock.</summary>
    public ObservableCollection<PartRow> Alternatives { get; } = [];

    private readonly Dictionary<Guid, ImageSource> _pictures = [];

    private List<ProductDto> _all = [];
    private string _search = "";
    private string _make = AnyMake;
    private string _model = AnyModel;
    private string _group = AllParts;
    private PartRow? _selected;
    private ImageSource? _selectedPicture;
    private bool _hasLoaded;

    /// <summary>True while the make and model lists are being filled, so moving between them does not search again part way.</summary>
    private bool _filling;

    private string _plate = "";
    private string _plateInfo = "";
    private int? _carYear;

    public bool HasLoaded => _hasLoaded;

    public string Search
    {
        get => _search;
        set { if (SetField(ref _search, value ?? "")) Refresh(); }
    }

    public string Make
    {
        get => _make;
        set
        {
            if (_filling) return;
            if (!SetField(ref _make, value ?? AnyMake)) return;
            // A new make always starts on Any model, because the old model may not exist under it;
            // FillModels then rebuilds the list for the new make.
            _model = AnyModel;
            FillModels();
            Refresh();
        }
    }

    public string Model
    {
        get => _model;
        set
        {
            if (_filling) return;
            if (!SetField(ref _model, value ?? AnyModel)) return;
            Refresh();
        }
    }

    public string Group
    {
        get => _group;
        set { if (SetField(ref _group, value ?? AllParts)) Refresh(); }
    }

    public bool HasVehicle => _make != AnyMake;

    /// <summary>The model list is only offered once a make is chosen that has models listed.</summary>
    public bool HasModels => HasVehicle && Models.Count > 1;

    public string VehicleText => HasVehicle
        ? $"Showing parts for {CarName}, and parts that fit any car."
        : "Choose the customer's car to see only the parts that fit.";

    public string ResultText
    {
        get
        {
            string count = Rows.Count >= MaxRows ? $"{MaxRows}+" : Rows.Count.ToString();
            string noun = Rows.Count == 1 ? "part" : "parts";
            string where = _group == AllParts ? "" : $" in {_group}";
            return HasVehicle
                ? $"{count} {noun}{where} fit {CarName}"
                : $"{count} {noun}{where}";
        }
    }

    public bool IsEmpty => Rows.Count == 0;

    public string EmptyText
    {
        get
        {
            if (_all.Count == 0)
                return "No parts yet. Add them on Products, or add the sample products on Settings.";
            if (_search.Trim().Length > 0 && _group != AllParts)
                return $"Nothing in {_group} matches. Choose All parts on the left, or press Enter to look the text up as a barcode.";
            if (_search.Trim().Length > 0)
                return "Nothing matches. Press Enter to look it up as a barcode or product number, or Esc to clear.";
            return HasVehicle
                ? $"No parts listed for {CarName}. Add the car under \"Fits\" on Products."
                : "Nothing here yet.";
        }
    }

    public PartRow? Selected
    {
        get => _selected;
        set
        {
            if (!SetField(ref _selected, value)) return;
            foreach (PartRow row in Rows) row.IsSelected = row == value;
            ShowDetails();
        }
    }

    public bool HasSelected => _selected is not null;

    public string SelectedTitle => _selected is { } r
        ? r.Brand.Length == 0 ? r.Name : $"{r.Name} · {r.Brand}"
        : "";

    public string SelectedNumbers
    {
        get
        {
            if (_selected is not { } r) return "";
            List<string> parts = [r.PartNumber];
            string? oem = r.Product.AutoPart?.OemNumber;
            if (!string.IsNullOrEmpty(oem)) parts.Add($"OEM {oem}");
            parts.Add($"#{r.Product.ProductNumber}");
            return string.Join("   ", parts);
        }
    }

    public string SelectedStock => _selected is { } r ? r.StockText : "";

    public ImageSource? SelectedPicture
    {
        get => _selectedPicture;
        private set { if (SetField(ref _selectedPicture, value)) OnPropertyChanged(nameof(HasSelectedPicture)); }
    }

    public bool HasSelectedPicture => _selectedPicture is not null;

    public bool HasAlternatives => Alternatives.Count > 0;
    public bool HasNoAlternatives => Alternatives.Count == 0;

    private string CarName => _model == AnyModel ? _make : $"{_make} {_model}";

    public async Task LoadAsync()
    {
        try
        {
            IReadOnlyList<ProductDto> products = await _products.GetProductsAsync();
            _all = products.Where(p => p.IsActive).OrderBy(p => p.Name).ToList();
        }
        catch (Exception ex)
        {
            ShowError($"Could not load the parts. {Describe(ex)}");
            return;
        }

        _hasLoaded = true;

        List<string> makes = _all.SelectMany(Fitments)
            .Select(f => f.Make.Trim())
            .Where(m => m.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(m => m, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The flag keeps Make from reacting while the list is cleared and refilled, so the model
        // list and rows are only rebuilt once at the end.
        _filling = true;
        Makes.Clear();
        Makes.Add(AnyMake);
        foreach (string make in makes) Makes.Add(make);
        _filling = false;

        // A make chosen before the reload that no part lists any more is dropped back to Any make,
        // set on the field so the setter does not refresh part way.
        if (!Makes.Contains(_make)) _make = AnyMake;
        OnPropertyChanged(nameof(Make));
        FillModels();

        Refresh();
        ShowStatus("");
    }

    /// <summary>Moves the highlight up or down the list.</summary>
    public void Move(int delta)
    {
        if (Rows.Count == 0) return;
        int index = _selected is null ? -1 : Rows.IndexOf(_selected);
        Selected = Rows[Math.Clamp(index + delta, 0, Rows.Count - 1)];
    }

    /// <summary>
    /// Adds by barcode, SKU or part number.
    /// A rack scanner does not know about the car being shown, so where one exact match
    /// exists it is added at once; otherwise the highlighted part is added.
    /// </summary>
    public bool AddBest(string text)
    {
        text = text.Trim();
        string compact = Compact(text);
        // A part number only counts as an exact match at four or more letters and digits, so a
        // short typed number does not match many parts by accident.
        List<ProductDto> exact = _all.Where(p => Same(p.Barcode, text) || Same(p.Sku, text)
            || (compact.Length >= 4 && Compact(p.AutoPart?.PartNumber) == compact)).ToList();
        // Two or more exact matches are treated the same as none and the highlighted part is
        // added, so a shared barcode never picks one of them at random.
        if (exact.Count == 1)
        {
            Add(exact[0]);
            return true;
        }
        if (_selected is { } row)
        {
            Add(row.Product);
            return true;
        }
        // False means nothing was added: no single exact match and no part highlighted.
        return false;
    }

    /// <summary>Adds one of the part to the sale.</summary>
    private void Add(ProductDto product)
    {
        _till.AddFromMenu(product, 1);
        // Adding a part means the cashier has found what they wanted for that vehicle, so the
        // box is cleared for the customer's next search, exactly as a scan clears it.
        if (Search.Length > 0) Search = "";
    }

    private void FillModels()
    {
        _filling = true;
        Models.Clear();
        Models.Add(AnyModel);
        if (HasVehicle)
        {
            List<string> models = _all.SelectMany(Fitments)
                .Where(f => Same(f.Make, _make) && !string.IsNullOrWhiteSpace(f.Model))
                .Select(f => f.Model.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(m => m, StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (string model in models) Models.Add(model);
        }
        _filling = false;
        // The model is set on the field rather than through the setter, so this does not start a
        // second refresh while the caller is still in the middle of one.
        if (!Models.Contains(_model)) _model = AnyModel;
        OnPropertyChanged(nameof(Model));
        OnPropertyChanged(nameof(HasModels));
    }

    private void Refresh()
    {
        string text = _search.Trim();
        // Words are split on spaces only; an empty or all-space search gives no terms and lists
        // every fitting part.
        string[] terms = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // For example "12345-6789" compacts to "123456789", which is what the number match and
        // ranking compare against.
        string compactSearch = Compact(text);

        List<ProductDto> fitting = _all.Where(Fits).ToList();
        List<ProductDto> searched = terms.Length == 0
            ? fitting
            // Every word has to be found somewhere on the part, or the whole text has to
            // match one of its numbers with the dashes and spaces left out.
            : fitting.Where(p => terms.All(t => Matches(p, t)) || NumberMatches(p, compactSearch)).ToList();

        var counts = searched.GroupBy(GroupOf).ToDictionary(g => g.Key, g => g.Count());
        // Groups come from the fitting parts before the text search, so a group stays on the left
        // with a count of zero while the search hides all its parts.
        List<string> groups = fitting.Select(GroupOf).Distinct()
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        // A group that no longer has any fitting parts, for example after changing the car, falls
        // back to All parts rather than leaving an empty list.
        if (_group != AllParts && !groups.Contains(_group)) _group = AllParts;

        Groups.Clear();
        Groups.Add(new PartGroup(AllParts, searched.Count) { IsSelected = _group == AllParts });
        foreach (string name in groups)
            Groups.Add(new PartGroup(name, counts.GetValueOrDefault(name)) { IsSelected = _group == name });

        IEnumerable<ProductDto> shown = _group == AllParts ? searched : searched.Where(p => GroupOf(p) == _group);
        shown = terms.Length > 0
            // The closest match to the typed number goes first, whatever its group.
            ? shown.OrderBy(p => Rank(p, compactSearch)).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            : shown.OrderBy(GroupOf, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase);

        Guid? previous = _selected?.Product.Id;
        Rows.Clear();
        // Only the first MaxRows parts are listed; ResultText then shows the count as "200+".
        foreach (ProductDto product in shown.Take(MaxRows)) Rows.Add(NewRow(product));

        UpdateCounts();

        // Keep the highlight on the same part while it is still listed, otherwise move it to
        // the first row.
        _selected = null;
        Selected = Rows.FirstOrDefault(r => r.Product.Id == previous) ?? Rows.FirstOrDefault();
        // With no rows the setter above sets null over null, sees no change and skips ShowDetails,
        // so the details panel is cleared here instead.
        if (Rows.Count == 0) ShowDetails();

        OnPropertyChanged(nameof(Group));
        OnPropertyChanged(nameof(HasVehicle));
        OnPropertyChanged(nameof(CanSaveCar));
        OnPropertyChanged(nameof(VehicleText));
        OnPropertyChanged(nameof(ResultText));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyText));
    }

    private PartRow NewRow(ProductDto product)
    {
        PartRow row = new(product);
        if (_pictures.TryGetValue(product.Id, out ImageSource? cached))
        {
            row.Picture = cached;
        }
        else if (product.ImageVersion is not null)
        {
            // The picture loads in the background and the row appears straight away; failures are
            // swallowed inside LoadPictureAsync.
            _ = LoadPictureAsync(row);
        }
        return row;
    }

    private async Task LoadPictureAsync(PartRow row)
    {
        try
        {
            var image = await _images.GetThumbnailAsync(row.Product.Id, row.Product.ImageVersion);
            // Pictures are cached by product id for the life of this screen, so rebuilding the
            // rows does not fetch them again.
            _pictures[row.Product.Id] = image;
            row.Picture = image;
            // The row may have become the selected one while its picture was loading, so the
            // details picture is updated as well.
            if (_selected == row) SelectedPicture = image;
        }
        catch (Exception)
        {
            // The row simply stays without a picture.
        }
    }

    private void ShowDetails()
    {
        SelectedFits.Clear();
        Alternatives.Clear();

        if (_selected is { } row)
        {
            IReadOnlyList<FitmentDto>? fitments = row.Product.AutoPart?.Fitments;
            if (fitments is null || fitments.Count == 0)
            {
                SelectedFits.Add("Any car (universal)");
            }
            else
            {
                foreach (FitmentDto fit in fitments.Take(10)) SelectedFits.Add(fit.DisplayText);
                // At most ten fits are listed; with 14 fits the last line reads "and 4 more".
                if (fitments.Count > 10) SelectedFits.Add($"and {fitments.Count - 10} more");
            }

            // Numbers shorter than four letters and digits are left out, and an empty number
            // compacts to "" and is dropped here too, so parts without numbers are never paired
            // with each other.
            HashSet<string> keys = new[] { Compact(row.Product.AutoPart?.OemNumber), Compact(row.Product.AutoPart?.PartNumber) }
                .Where(k => k.Length >= 4).ToHashSet();
            if (keys.Count > 0)
            {
                // Alternatives are searched across every active part, not just those that fit the
                // current car, and at most six are listed.
                foreach (ProductDto other in _all
                             .Where(p => p.Id != row.Product.Id
                                         && (keys.Contains(Compact(p.AutoPart?.OemNumber)) || keys.Contains(Compact(p.AutoPart?.PartNumber))))
                             .Take(6))
                {
                    Alternatives.Add(NewRow(other));
                }
            }

            // The picture already loaded for the row is shown at once.
            SelectedPicture = row.Picture;

            // How many of this part the carwash itself has, and where. Fetched after a pause, and
            // only ever for the part that is still selected when the reply comes.
            _ = LoadShopStockAsync(row.Product.Id);

            // The picture window follows the selected part without being opened.
            _till.ShowProductPhoto(row.Product, open: false);
        }
        else
        {
            SelectedPicture = null;
            ShopStock.Clear();
            OnPropertyChanged(nameof(HasShopStock));
        }

        // The alternatives were just rebuilt with a count of zero, so the counts are filled in
        // again from the sale.
        UpdateCounts();

        OnPropertyChanged(nameof(HasSelected));
        OnPropertyChanged(nameof(SelectedTitle));
        OnPropertyChanged(nameof(SelectedNumbers));
        OnPropertyChanged(nameof(SelectedStock));
        OnPropertyChanged(nameof(HasAlternatives));
        OnPropertyChanged(nameof(HasNoAlternatives));
    }

    /// <summary>Keeps every count in step with what is on the invoice.</summary>
    private void UpdateCounts()
    {
        // Lines marked as from a tab are not counted, and several lines for the same product are
        // added together; for example lines of 2 and 3 give a count of 5.
        Dictionary<Guid, decimal> inSale = _till.Cart.Where(l => !l.IsFromTab)
            .GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
        foreach (PartRow row in Rows) row.Count = inSale.GetValueOrDefault(row.Product.Id);
        foreach (PartRow row in Alternatives) row.Count = inSale.GetValueOrDefault(row.Product.Id);
    }

    private bool Fits(ProductDto product)
    {
        // With no car chosen every part is shown.
        if (!HasVehicle) return true;
        IReadOnlyList<FitmentDto>? fitments = product.AutoPart?.Fitments;
        // A part with no fitments is universal and fits every car.
        if (fitments is null || fitments.Count == 0) return true;
        return fitments.Any(f => Same(f.Make, _make)
                                 && (_model == AnyModel || string.IsNullOrWhiteSpace(f.Model) || Same(f.Model, _model)));
    }

    private static bool Matches(ProductDto product, string term)
    {
        AutoPartDto? part = product.AutoPart;
        if (Has(product.Name, term) || Has(product.Sku, term) || Has(product.Barcode, term) || Has(product.CategoryName, term))
            return true;
        if (part is not null && (Has(part.PartNumber, term) || Has(part.OemNumber, term) || Has(part.Brand, term)))
            return true;
        IReadOnlyList<FitmentDto>? fitments = part?.Fitments;
        if (fitments is not null && fitments.Any(f => Has(f.Make, term) || Has(f.Model, term) || Has(f.Note, term)))
            return true;
        // A single word can also find a part by its number with dashes and spaces left out.
        return NumberMatches(product, Compact(term));
    }

    /// <summary>A part number is matched with and without the dashes or spaces, so 12345-6789 and
    /// 1234567 89 both find each other. Short numbers are left alone, otherwise every barcode would
    /// turn up under every one-digit search.</summary>
    private static bool NumberMatches(ProductDto product, string compact)
    {
        // The search text must have at least three letters or digits; "1-2" compacts to "12" and
        // matches nothing here.
        if (compact.Length < 3) return false;
        return Compact(product.AutoPart?.PartNumber).Contains(compact, StringComparison.Ordinal)
               || Compact(product.AutoPart?.OemNumber).Contains(compact, StringComparison.Ordinal)
               || Compact(product.Sku).Contains(compact, StringComparison.Ordinal)
               || Compact(product.Barcode).Contains(compact, StringComparison.Ordinal);
    }

    /// <summary>Typing 105 lists 105-5, 105-7 and 105-20 together, and 105-5 belongs at the top,
    /// so the closest match to what was typed is found first.</summary>
    private static int Rank(ProductDto product, string compact)
    {
        // With no typed number every part ranks 2, so the order falls back to the name.
        if (compact.Length == 0) return 2;
        string[] numbers = [Compact(product.AutoPart?.PartNumber), Compact(product.AutoPart?.OemNumber),
            Compact(product.Sku), Compact(product.Barcode)];
        // For example, typing "105" ranks a part numbered "105" at 0, "105-7" (compacted to
        // "1057") at 1, and a part where 105 appears only in the middle at 2.
        if (numbers.Any(n => n == compact)) return 0;
        return numbers.Any(n => n.Length > 0 && n.StartsWith(compact, StringComparison.Ordinal)) ? 1 : 2;
    }

    private static string GroupOf(ProductDto product) => product.CategoryName ?? "Other";

    private static IEnumerable<FitmentDto> Fitments(ProductDto product) => product.AutoPart?.Fitments ?? [];

    /// <summary>
    /// Text is compared with surrounding spaces trimmed and case ignored; two nulls count as the
    /// same.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Dashes, spaces and other punctuation are removed and letters upper-cased, so "ab-12 3"
    /// becomes "AB123"; null gives "".
    /// </summary>
    private static string Compact(string? text) => text is null
        ? ""
        : new string(text.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    internal static bool Has(string? text, string term) => text is not null && text.Contains(term, StringComparison.OrdinalIgnoreCase);
}
