/*
 * Backs a product editor screen: a searchable product list, a form for adding or editing one
 * product, and side panels for its picture, buy-price history, loose-unit sales, vehicle fitments
 * and per-product reports and labels. LoadAsync fills the list and the pickers; selecting a
 * product runs StartEdit, which copies it into the Form* properties and starts several background
 * loads. Each background load checks _editingProduct when it finishes and drops its result if
 * another product has been opened since. SaveAsync turns the form back into a create or update
 * request, then clears the form and reloads the list. Every property raises PropertyChanged
 * through SetField, and status text goes through ShowStatus or ShowError.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ZalveRex.Commands;
using ZalveRex.Documents;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

public sealed class ProductsViewModel : INotifyPropertyChanged
{
    private readonly ProductsApiClient _productsApi;
    private readonly VehiclesApiClient _vehiclesApi;
    private readonly CategoriesApiClient _categoriesApi;
    private readonly TaxCategoriesApiClient _taxesApi;
    private readonly IDialogService _dialogs;
    private readonly ReportsApiClient _reportsApi;
    private readonly BusinessProfile _business;
    private readonly PurchasesApiClient _purchasesApi;
    private readonly ProductImageCache _images;
    private readonly ShopSession _shopSession;

    /// <summary>
    /// One picture lives in the local cache and on the server. The bumped version number replaces
    /// the old picture remembered in this shop's cache.
    /// </summary>
    private BitmapImage? _formThumbnail;
    /// <summary>
    /// Set while a load, save or report runs. LoadAsync, SaveAsync and PreviewProductReportAsync
    /// return at once when it is already set, so a second click while one is running does nothing.
    /// </summary>
    private bool _isBusy;
    private bool _hasError;
    private ProductDto? _selectedProduct;
    /// <summary>
    /// The saved product open in the form, or null when the form is adding a new one. The
    /// background loads compare its Id with the id they started for, so this field decides whether
    /// a late result is still wanted.
    /// </summary>
    private ProductDto? _editingProduct;
    private bool _formIsService;
    private bool _formPrescriptionOnly;
    /// <summary>Product id → the picture version to show for it: null means "no picture yet"; a product
    /// not in this map shows its version from the product list.</summary>
    private readonly Dictionary<Guid, long?> _imageVersions = new();
    /// <summary>
    /// The report range starts as the first day of the current month through today, worked out once
    /// when the view model is built.
    /// </summary>
    private DateTime _reportFrom = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime _reportTo = DateTime.Today;
    private string _statusMessage = "";
    private string _formSku = "";
    private string _formName = "";
    private string _formBarcode = "";
    private string _formUnitPrice = "";
    private bool _formIsActive = true;
    private CategoryOption _formCategory = CategoryOption.None;
    private TaxOption _formTax = TaxOption.None;
    private string _formPartNumber = "";
    private string _formOemNumber = "";
    private string _formBrand = "";
    private string _formGenericName = "";
    private string _formStrength = "";
    private string _formDoseForm = "";
    /// <summary>
    /// "Tablet" is the default loose unit; StartNewProduct and StartEdit restore this same default
    /// before any saved loose unit replaces it.
    /// </summary>
    private string _looseUnit = "Tablet";
    private string _loosePerPack = "";
    private string _loosePrice = "";
    private string _looseText = "";
    private string _fitmentMake = "";
    private string _fitmentModel = "";
    private string _fitmentNote = "";
    private string _searchText = "";

    /// <summary>
    /// Builds every command up front so the view can bind to them. The businessType string is
    /// compared exactly, so only "AutoShop" or "Pharmacy" turns on the matching extra fields; any
    /// other value leaves both flags false.
    /// </summary>
    public ProductsViewModel(ProductsApiClient productsApi, VehiclesApiClient vehiclesApi,
        CategoriesApiClient categoriesApi, TaxCategoriesApiClient taxesApi, IDialogService dialogs, string businessType,
        ReportsApiClient reportsApi, BusinessProfile business, PurchasesApiClient purchasesApi,
        ProductImageCache images, ShopSession shopSession)
    {
        _shopSession = shopSession;
        _images = images;
        ChooseImageCommand = new RelayCommand(async _ => await ChooseImageAsync());
        RemoveImageCommand = new RelayCommand(async _ => await RemoveImageAsync());
        PreviewImageCommand = new RelayCommand(async _ => await PreviewImageAsync());
        _purchasesApi = purchasesApi;
        _dialogs = dialogs;
        _reportsApi = reportsApi;
        _business = business;
        InventoryDifferenceCommand = new RelayCommand(async _ => await PreviewProductReportAsync("inventory-movement"));
        StockMovementCommand = new RelayCommand(async _ => await PreviewProductReportAsync("stock-movement"));
        ProductLabelsCommand = new RelayCommand(_ => PreviewProductLabels());
        GenerateBarcodeCommand = new RelayCommand(_ => GenerateBarcode());
        _productsApi = productsApi;
        _vehiclesApi = vehiclesApi;
        _categoriesApi = categoriesApi;
        _taxesApi = taxesApi;
        IsAutoShop = businessType == "AutoShop";
        IsPharmacy = businessType == "Pharmacy";
        SaveLooseCommand = new RelayCommand(async _ => await SaveLooseAsync());
        AddFitmentCommand = new RelayCommand(_ => AddFitment());
        // A parameter that is not a FitmentDto is ignored, so a stray command parameter removes
        // nothing.
        RemoveFitmentCommand = new RelayCommand(parameter =>
        {
            if (parameter is FitmentDto fitment)
            {
                FormFitments.Remove(fitment);
            }
        });
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        SearchCommand = new RelayCommand(async _ => await LoadAsync());
        // SearchText is emptied before the reload, because LoadAsync filters by whatever
        // SearchText holds when it runs.
        ClearSearchCommand = new RelayCommand(async _ =>
        {
            SearchText = "";
            await LoadAsync();
        });
        SaveCommand = new RelayCommand(async _ => await SaveAsync());
        NewProductCommand = new RelayCommand(_ => StartNewProduct());
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    // ---------------------------------------------------------------
    // Appearance and fields for the shop's business type
    // ---------------------------------------------------------------

    public bool IsAutoShop { get; }

    public bool IsPharmacy { get; }

    /// <summary>
    /// Loose-unit calls on a pharmacy install; null anywhere else.
    /// </summary>
    public PharmacyApiClient? Pharmacy { get; init; }

    public ICommand SaveLooseCommand { get; }

    /// <summary>
    /// These are the choices offered for the dose form, but FormDoseForm is a free string, so a
    /// saved value outside this list still loads and saves unchanged.
    /// </summary>
    public IReadOnlyList<string> DoseForms { get; } =
        ["Tablet", "Capsule", "Syrup", "Suspension", "Cream", "Ointment", "Drops", "Injection", "Inhaler", "Sachet", "Other"];

    public string FormGenericName
    {
        get => _formGenericName;
        set => SetField(ref _formGenericName, value);
    }

    public string FormStrength
    {
        get => _formStrength;
        set => SetField(ref _formStrength, value);
    }

    public string FormDoseForm
    {
        get => _formDoseForm;
        set => SetField(ref _formDoseForm, value);
    }

    public bool FormPrescriptionOnly
    {
        get => _formPrescriptionOnly;
        set => SetField(ref _formPrescriptionOnly, value);
    }

    public string LooseUnit
    {
        get => _looseUnit;
        set => SetField(ref _looseUnit, value);
    }

    public string LoosePerPack
    {
        get => _loosePerPack;
        set => SetField(ref _loosePerPack, value);
    }

    public string LoosePrice
    {
        get => _loosePrice;
        set => SetField(ref _loosePrice, value);
    }

    public string LooseText
    {
        get => _looseText;
        private set => SetField(ref _looseText, value);
    }

    /// <summary>
    /// Reads the loose units of the product being edited and words them. The form is filled from
    /// the first row.
    /// </summary>
    private async Task LoadLooseAsync(Guid packId)
    {
        if (Pharmacy is null)
        {
            return;
        }
        try
        {
            // Only active units count; inactive rows are neither described nor used to fill the
            // form.
            var units = (await Pharmacy.GetLooseAsync(packId)).Where(u => u.IsActive).ToList();
            // The user may have opened another product meanwhile; this result belongs to the old one.
            if (_editingProduct?.Id != packId)
            {
                return;
            }
            // Not having any is the normal case (a whole-pack-only pharmacy): say so in calm
            // words rather than printing the word "none".
            LooseText = units.Count == 0
                ? "Not sold loose. To sell single tablets or strips from this pack, fill in below."
                : "Sold loose: " + string.Join("; ", units.Select(
                    u => $"{u.UnitName} K {u.Price:N2} ({u.UnitsPerPack:0.###} per pack)"));
            // Only the first active unit fills the inputs, so with several units the form edits
            // the first and the rest appear only in LooseText. The "0.###" format shows 100 as
            // "100" and 2.5 as "2.5".
            var first = units.FirstOrDefault();
            if (first is not null)
            {
                LooseUnit = first.UnitName;
                LoosePerPack = first.UnitsPerPack.ToString("0.###", CultureInfo.CurrentCulture);
                LoosePrice = first.Price.ToString("0.00", CultureInfo.CurrentCulture);
            }
        }
        catch (Exception ex)
        {
            // No stack in the panel: "Describe" already gives a shopkeeper-readable line.
            if (_editingProduct?.Id == packId)
            {
                LooseText = "Could not load the loose units. " + Describe(ex);
            }
        }
    }

    /// <summary>Saves the loose-unit form as one loose unit of the pack being edited and says the
    /// outcome in the pack's own words.</summary>
    private async Task SaveLooseAsync()
    {
        // A new, unsaved product has no id to attach a loose unit to, so nothing happens until it
        // has been saved.
        if (Pharmacy is null || _editingProduct is not { } pack)
        {
            return;
        }
        // The pack size must parse in the current culture and be above zero, because the status
        // line divides the pack by it. For example, 100 per pack means each unit sold takes 1/100
        // of a pack.
        if (!decimal.TryParse(LoosePerPack, NumberStyles.Number, CultureInfo.CurrentCulture, out var perPack) || perPack <= 0)
        {
            ShowError("Type how many tablets (or strips) are in one pack, e.g. 100.");
            return;
        }
        // Zero is accepted and means the product stops being sold loose; only a negative or
        // unreadable price is refused.
        if (!decimal.TryParse(LoosePrice, NumberStyles.Number, CultureInfo.CurrentCulture, out var price) || price < 0)
        {
            ShowError("Type the price of one tablet (or strip). 0 stops selling it loose.");
            return;
        }
        try
        {
            // A blank unit name falls back to "Tablet", the same default the form starts with.
            var unit = string.IsNullOrWhiteSpace(LooseUnit) ? "Tablet" : LooseUnit.Trim();
            await Pharmacy.SaveLooseAsync(pack.Id, unit, perPack, price);
            ShowStatus(price > 0
                ? $"\"{pack.Name}\" is now also sold by the {unit.ToLowerInvariant()}: each one sold takes 1/{perPack:0.###} of a pack."
                : "\"" + pack.Name + "\" is no longer sold loose.");
            // After saving, the units are read back from the server so LooseText and the inputs
            // show what was actually stored.
            await LoadLooseAsync(pack.Id);
        }
        catch (Exception ex)
        {
            ShowError(Describe(ex));
        }
    }

    /// <summary>Loose units are sold at a pharmacy, and only stocked goods (not services) sell loose.</summary>
    public bool CanSellLoose => IsPharmacy && _editingProduct is { IsService: false };

    /// <summary>
    /// A shop that collects no tax shows no tax control at all.
    /// </summary>
    public bool ShowsTax => BusinessRules.ShowsTax;

    public ICommand RefreshCommand { get; }

    public ICommand SearchCommand { get; }

    public ObservableCollection<ProductDto> Products { get; } = [];

    public ObservableCollection<FitmentDto> FormFitments { get; } = [];

    public ObservableCollection<string> MakeSuggestions { get; } = [];

    public ObservableCollection<string> ModelSuggestions { get; } = [];

    public ObservableCollection<CategoryOption> CategoryOptions { get; } = [CategoryOption.None];

    public ObservableCollection<TaxOption> TaxOptions { get; } = [TaxOption.None];

    public ICommand AddFitmentCommand { get; }

    public ICommand RemoveFitmentCommand { get; }

    /// <summary>Typing a make refreshes the model suggestions.</summary>
    public string FitmentMake
    {
        get => _fitmentMake;
        set
        {
            // SetField returns false when the value is unchanged, so model suggestions are rebuilt
            // only when the make text actually changes.
            if (SetField(ref _fitmentMake, value))
            {
                RefreshModelSuggestions();
            }
        }
    }

    public string FitmentModel
    {
        get => _fitmentModel;
        set => SetField(ref _fitmentModel, value);
    }

    public string FitmentNote
    {
        get => _fitmentNote;
        set => SetField(ref _fitmentNote, value);
    }

    public ICommand ClearSearchCommand { get; }

    public string SearchText
    {
        get => _searchText;
        set => SetField(ref _searchText, value);
    }

    public ICommand SaveCommand { get; }

    public ICommand NewProductCommand { get; }

    public ICommand GenerateBarcodeCommand { get; }

    // ---------- Product image ----------

    public ICommand ChooseImageCommand { get; }

    public ICommand RemoveImageCommand { get; }

    public ICommand PreviewImageCommand { get; }

    /// <summary>The thumbnail beside the form, out of this shop's cache; null until there is one to show.</summary>
    public BitmapImage? FormThumbnail
    {
        get => _formThumbnail;
        private set
        {
            // HasFormImage is computed from this property, so its change notice is raised here as
            // well.
            if (SetField(ref _formThumbnail, value))
            {
                OnPropertyChanged(nameof(HasFormImage));
            }
        }
    }

    public bool HasFormImage => FormThumbnail is not null;

    /// <summary>The picture's own status line, kept separate from the products' save/status line.</summary>
    public string ImageStatus
    {
        get => _imageStatus;
        private set => SetField(ref _imageStatus, value);
    }
    private string _imageStatus = "";

    /// <summary>
    /// Loads the picture the form is showing from this shop's cache (or the server, where needed).
    /// A failure here is reported in the picture's own status line rather than disturbing the
    /// products list behind it.
    /// </summary>
    private async Task LoadThumbnailAsync(Guid productId, long? version)
    {
        // The old thumbnail is cleared first so the previous product's picture is never shown
        // beside the next product while it loads.
        FormThumbnail = null;
        // A null version means the product has no picture, so no cache or server call is made.
        ImageStatus = version is null ? "No picture yet." : "Loading picture...";
        if (version is null)
        {
            return;
        }

        try
        {
            var thumbnail = await _images.GetThumbnailAsync(productId, version);
            if (_editingProduct?.Id != productId)
            {
                return;                                 // changed to another product while loading
            }
            FormThumbnail = thumbnail;
            // The cache can still return null for a version that exists, and that is shown the
            // same way as having no picture.
            ImageStatus = thumbnail is null ? "No picture yet." : "Tap the picture to enlarge it.";
        }
        catch (Exception ex)
        {
            if (_editingProduct?.Id == productId)
            {
                ImageStatus = "Could not load the picture. " + Describe(ex);
            }
        }
    }

    /// <summary>Picks a picture file, prepares and uploads it for this product.</summary>
    private async Task ChooseImageAsync()
    {
        // A product that has not been saved yet has no id to upload against, so picking a file is
        // refused until it is saved.
        if (_editingProduct is not { } product)
        {
            ShowError("Save the product first, then add its picture.");
            return;
        }

        var path = _dialogs.PickImageFile("Choose a picture for " + product.Name);
        if (path is null)
        {
            return;
        }

        byte[] full;
        byte[] thumbnail;
        try
        {
            (full, thumbnail) = ImageTools.PrepareForUpload(path);
        }
        catch (Exception)
        {
            ShowError("That file could not be read as a picture. Use a PNG or JPEG photo.");
            return;
        }

        ImageStatus = "Uploading picture...";
        try
        {
            var result = await _images.Api.UploadAsync(product.Id, full, thumbnail);
            // The cached entry is dropped and the new version is recorded in _imageVersions.
            // CurrentImageVersion then uses the new version instead of the older ImageVersion
            // still held in the product list, until the next LoadAsync clears the map.
            _images.Forget(product.Id);
            _imageVersions[product.Id] = result.Version;

            // The upload can finish after the user has opened another product, so the thumbnail is
            // reloaded only if the same product is still in the form.
            if (_editingProduct?.Id == product.Id)
            {
                await LoadThumbnailAsync(product.Id, result.Version);
            }
            ShowStatus("Picture saved for \"" + product.Name + "\".");
        }
        catch (Exception ex)
        {
            ImageStatus = "";
            ShowError("Could not save the picture. " + Describe(ex));
        }
    }

    /// <summary>Removes the picture from the server and this shop's cache.</summary>
    private async Task RemoveImageAsync()
    {
        // Without a shown picture there is nothing to remove, so the confirmation is skipped as
        // well.
        if (_editingProduct is not { } product || !HasFormImage)
        {
            return;
        }

        if (!_dialogs.Confirm("Remove the picture of \"" + product.Name + "\"?", "Products"))
        {
            return;
        }

        try
        {
            await _images.Api.DeleteAsync(product.Id);
            _images.Forget(product.Id);
            // The entry is stored as null rather than removed, so reopening the product shows "no
            // picture" instead of falling back to the version in the list.
            _imageVersions[product.Id] = null;
            FormThumbnail = null;
            ImageStatus = "No picture yet.";
            ShowStatus("Picture removed.");
        }
        catch (Exception ex)
        {
            ShowError("Could not remove the picture. " + Describe(ex));
        }
    }

    /// <summary>Opens the picture on its own and full size.</summary>
    private async Task PreviewImageAsync()
    {
        if (_editingProduct is not { } product || !HasFormImage)
        {
            return;
        }

        // The preview load is started before _dialogs.PreviewImage is called and is awaited only
        // after that call returns, so the picture can load while the preview is opening. Awaiting
        // it also means a failed load is not left unobserved.
        var preview = new ProductImageViewModel(_images);
        var showing = preview.ShowAsync(product.Id, product.Name, product.UnitPrice,
            CurrentImageVersion(product), ProductImageViewModel.DescribeProduct(product));
        _dialogs.PreviewImage(preview);
        await showing;
    }

    /// <summary>
    /// The shop's buy-price history for the product being edited. A separate best-effort call
    /// rather than part of StartEdit: opening the editor must never wait on, or fail with, the
    /// purchases list, hence the try/catch that leaves the list empty.
    /// </summary>
    private async Task LoadBuyingPricesAsync(Guid productId)
    {
        BuyingPrices.Clear();
        OnPropertyChanged(nameof(HasBuyingPrices));

        // IsService reads _editingProduct, so this relies on StartEdit calling SetEditingProduct
        // before it starts this load.
        if (IsService)
        {
            return;
        }

        try
        {
            var rows = await _purchasesApi.GetBuyingPricesAsync(productId);
            // The result is dropped if another product was opened while the request was running.
            if (_editingProduct?.Id != productId)
            {
                return;
            }
            foreach (var row in rows)
            {
                BuyingPrices.Add(row);
            }
            OnPropertyChanged(nameof(HasBuyingPrices));
        }
        catch (Exception)
        {
        }
    }

    // ---------------------------------------------------------------
    // Aftermarket parts: assortment and vehicle fitment
    // ---------------------------------------------------------------

    private void AddFitment()
    {
        // A make is required; the model and note are optional, and blank ones are stored as null.
        var make = FitmentMake.Trim();
        if (make.Length == 0)
        {
            ShowError("Enter a vehicle make before adding it.");
            return;
        }

        var model = FitmentModel.Trim();
        var note = FitmentNote.Trim();
        FormFitments.Add(new FitmentDto(make, model.Length == 0 ? null : model, note.Length == 0 ? null : note));
        // The make is kept while the model and note are cleared, so several models of the same
        // make can be added one after another.
        FitmentModel = "";
        FitmentNote = "";
        // The empty status clears any earlier error, such as the missing-make message.
        ShowStatus("");
    }

    private void ClearFitmentInputs()
    {
        FitmentMake = "";
        FitmentModel = "";
        FitmentNote = "";
    }

    /// <summary>
    /// Loads the shop's tax rates for the tax control. An inactive rate the product already uses is
    /// added so the pairing survives a re-save. A failure here is reported, not silent.
    /// </summary>
    private async Task LoadTaxOptionsAsync()
    {
        List<TaxCategoryDto> taxes;
        try
        {
            taxes = await _taxesApi.GetAsync();
        }
        catch (Exception ex)
        {
            ShowError("Could not load taxes. " + Describe(ex));
            return;
        }
        // The current choice is captured before the list is cleared and looked up again by id
        // afterwards, so a rate the product uses stays selected. If that rate is no longer active,
        // it comes back with an " (inactive)" label.
        var selected = FormTax;
        TaxOptions.Clear();
        TaxOptions.Add(TaxOption.None);
        foreach (var tax in taxes.Where(t => t.IsActive))
        {
            TaxOptions.Add(new TaxOption(tax.Id, tax.Display));
        }
        FormTax = selected.Id is { } selectedId ? EnsureTaxOption(selectedId, selected.Name) : TaxOption.None;
    }

    /// <summary>
    /// Returns the option for a tax rate the picker already lists, adding an inactive one the
    /// product points at (so the binding keeps the product usable until it is moved off the rate).
    /// </summary>
    private TaxOption EnsureTaxOption(Guid id, string name)
    {
        // Options are matched by Id only, so the name passed in is used only when a new inactive
        // entry has to be added.
        var option = TaxOptions.FirstOrDefault(o => o.Id == id);
        if (option is null)
        {
            option = new TaxOption(id, name + " (inactive)");
            TaxOptions.Add(option);
        }
        return option;
    }

    /// <summary>
    /// Loads the shop's categories for the category picker.
    /// </summary>
    private async Task LoadCategoryOptionsAsync()
    {
        IReadOnlyList<CategoryDto> categories;
        try
        {
            categories = await _categoriesApi.GetCategoriesAsync();
        }
        catch (Exception ex)
        {
            ShowError("Could not load categories. " + Describe(ex));
            return;
        }
        // Same approach as for taxes: the selected category is captured before the clear and
        // restored by id, re-adding it as inactive when the active list no longer holds it.
        var selected = FormCategory;
        CategoryOptions.Clear();
        CategoryOptions.Add(CategoryOption.None);
        foreach (var category in categories.Where(c => c.IsActive))
        {
            CategoryOptions.Add(new CategoryOption(category.Id, category.Name));
        }
        FormCategory = selected.Id is { } selectedId ? EnsureCategoryOption(selectedId, selected.Name) : CategoryOption.None;
    }

    /// <summary>Returns the option for a category the picker already lists, adding an inactive one
    /// the product points at (so the binding keeps the product usable until it is moved off the
    /// category).</summary>
    private CategoryOption EnsureCategoryOption(Guid id, string name)
    {
        var option = CategoryOptions.FirstOrDefault(o => o.Id == id);
        if (option is null)
        {
            option = new CategoryOption(id, name + " (inactive)");
            CategoryOptions.Add(option);
        }
        return option;
    }

    /// <summary>
    /// Loads the vehicle suggestions for the fitment dropdowns. Failure is non-fatal: the inputs
    /// simply have no suggestions and the shop can type anything.
    /// </summary>
    private async Task LoadVehicleSuggestionsAsync()
    {
        try
        {
            // The makes are kept in _vehicleMakes, so later typing in the make box can rebuild
            // model suggestions without another server call.
            _vehicleMakes = await _vehiclesApi.GetMakesAsync();
        }
        catch (Exception)
        {
            _vehicleMakes = Array.Empty<VehicleMakeDto>();
        }

        MakeSuggestions.Clear();
        foreach (var make in _vehicleMakes)
        {
            MakeSuggestions.Add(make.Name);
        }
        RefreshModelSuggestions();
    }

    private void RefreshModelSuggestions()
    {
        ModelSuggestions.Clear();
        // Matching ignores case and surrounding spaces, so typing " toyota " picks the models of a
        // make listed as "Toyota". A make that matches nothing leaves the model list empty.
        var current = _vehicleMakes.FirstOrDefault(m =>
            string.Equals(m.Name, FitmentMake.Trim(), StringComparison.OrdinalIgnoreCase));
        if (current is not null)
        {
            foreach (var model in current.Models)
            {
                ModelSuggestions.Add(model);
            }
        }
    }

    /// <summary>
    /// Puts a generated barcode into FormBarcode. A candidate already used by another of the shop's
    /// products counts as taken; the edited product's own current code counts as free.
    /// </summary>
    private void GenerateBarcode()
    {
        // The return value is ignored: an unreadable price leaves price at 0, and that 0 is what
        // is passed on to the barcode dialog.
        decimal.TryParse(FormUnitPrice, NumberStyles.Number, CultureInfo.CurrentCulture, out var price);
        var editingId = _editingProduct?.Id;
        // A blank barcode is passed as null and a blank name as "New product"; the dialog returns
        // null when no barcode was chosen.
        var barcode = _dialogs.GenerateBarcode(
            string.IsNullOrWhiteSpace(FormBarcode) ? null : FormBarcode.Trim(),
            string.IsNullOrWhiteSpace(FormName) ? "New product" : FormName.Trim(),
            price,
            async candidate =>
            {
                // The check searches the products by the candidate and then requires an exact
                // barcode match from a different product. For a new product editingId is null, so
                // any product with that barcode counts as taken.
                var matches = await _productsApi.GetProductsAsync(candidate);
                return matches.Any(p => p.Barcode == candidate && p.Id != editingId);
            });

        if (barcode is not null)
        {
            FormBarcode = barcode;
            ShowStatus("Barcode " + barcode + " set. Save the product to keep it.");
        }
    }

    // ---------------------------------------------------------------
    // Product reports and labels
    // ---------------------------------------------------------------

    /// <summary>Inventory difference and stock movement for the product being edited, in preview.</summary>
    private async Task PreviewProductReportAsync(string reportKey)
    {
        // Running is refused while another busy operation is in progress, and also when no saved
        // product is open.
        if (_editingProduct is not { } product || IsBusy)
        {
            return;
        }
        // Equal dates are allowed and give a single whole day.
        if (ReportTo < ReportFrom)
        {
            ShowError("The report end date must be on or after the start date.");
            return;
        }
        // DatePicker.SelectedDate is local midnight: [from midnight, next midnight) shows whole chosen days.
        var from = new DateTimeOffset(DateTime.SpecifyKind(ReportFrom.Date, DateTimeKind.Local));
        // The end is the midnight after ReportTo. A range from the 1st to the 3rd becomes the 1st
        // at 00:00 up to the 4th at 00:00 local time, so all of the 3rd is included.
        var to = new DateTimeOffset(DateTime.SpecifyKind(ReportTo.Date.AddDays(1), DateTimeKind.Local));

        IsBusy = true;
        ShowStatus("Running report...");
        try
        {
            var report = await _reportsApi.GetTableAsync(reportKey,
                from, to, productId: product.Id, shop: _shopSession.ReportShopKey);
            ShowStatus("");
            // The file name replaces spaces in the title with hyphens and adds the SKU and today's
            // date, for example a title "Stock movement" becomes
            // "Stock-movement-SKU-yyyy-MM-dd.pdf".
            _dialogs.PreviewDocument(TableReportDocument.Create(_business, report), report.Title + " - " + product.Name,
                $"{report.Title.Replace(' ', '-')}-{product.Sku}-{DateTime.Today:yyyy-MM-dd}.pdf");
        }
        catch (Exception ex)
        {
            ShowError("Could not run the report. " + Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Price tag labels for the product being edited (24 to a sheet). Needs the saved barcode.</summary>
    private void PreviewProductLabels()
    {
        if (_editingProduct is not { } product)
        {
            return;
        }
        // The saved product's barcode is used, not FormBarcode, so a newly generated code must be
        // saved before it can be printed.
        if (!BarcodeRenderer.CanRender(product.Barcode))
        {
            ShowError("This product has no printable barcode. Generate one and save first.");
            return;
        }
        var item = new LabelItem(product.Name, product.UnitPrice, product.Barcode);
        // One item is repeated LabelsPerSheet times, which fills one sheet with the same label.
        _dialogs.PreviewDocument(LabelSheetDocument.Create(LabelSheetDocument.Repeat(item, LabelSheetDocument.LabelsPerSheet)),
            "Labels - " + product.Name,
            $"Labels-{product.Sku}-{DateTime.Today:yyyy-MM-dd}.pdf");
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetField(ref _isBusy, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public bool HasError
    {
        get => _hasError;
        private set => SetField(ref _hasError, value);
    }

    // ---------------------------------------------------------------
    // Product reports and labels
    // ---------------------------------------------------------------

    public DateTime ReportFrom
    {
        get => _reportFrom;
        set => SetField(ref _reportFrom, value);
    }

    public DateTime ReportTo
    {
        get => _reportTo;
        set => SetField(ref _reportTo, value);
    }

    public ICommand InventoryDifferenceCommand { get; }

    public ICommand StockMovementCommand { get; }

    public ICommand ProductLabelsCommand { get; }

    /// <summary>
    /// The shop's buy-price history for the product being edited, loaded when editing starts.
    /// </summary>
    public ObservableCollection<BuyingPriceDto> BuyingPrices { get; } = [];

    /// <summary>
    /// This is computed from the collection count, so every change to BuyingPrices must be followed
    /// by a change notice for this name, as the loading code does.
    /// </summary>
    public bool HasBuyingPrices => BuyingPrices.Count > 0;

    /// <summary>
    /// The maximum discount percentage in the form; blank means no limit.
    /// </summary>
    public string FormMaxDiscount
    {
        get => _formMaxDiscount;
        set => SetField(ref _formMaxDiscount, value);
    }
    private string _formMaxDiscount = "";

    /// <summary>
    /// The low-stock level in the form. Blank means no low-stock warning.
    /// </summary>
    public string FormReorderLevel
    {
        get => _formReorderLevel;
        set => SetField(ref _formReorderLevel, value);
    }
    private string _formReorderLevel = "";

    /// <summary>
    /// This starts empty, so model suggestions stay empty until LoadVehicleSuggestionsAsync has
    /// run; it is also left empty when that call fails.
    /// </summary>
    private IReadOnlyList<VehicleMakeDto> _vehicleMakes = Array.Empty<VehicleMakeDto>();

    // ---------------------------------------------------------------
    // Product form
    // ---------------------------------------------------------------

    /// <summary>Picking a product in the list opens it in the form.</summary>
    public ProductDto? SelectedProduct
    {
        get => _selectedProduct;
        set
        {
            // An unchanged value does nothing, and a null selection does not clear the form.
            // StartNewProduct resets the form itself and then sets this to null, so picking the
            // same product again counts as a change and reopens it.
            if (!SetField(ref _selectedProduct, value))
            {
                return;
            }
            if (value is not null)
            {
                StartEdit(value);
            }
        }
    }

    public bool IsEditing => _editingProduct is not null;

    public string FormTitle => IsEditing ? "Edit product" : "Add product";

    public string SaveButtonText => IsEditing ? "Save changes" : "Add product";

    public string FormSku
    {
        get => _formSku;
        set => SetField(ref _formSku, value);
    }

    public string FormName
    {
        get => _formName;
        set => SetField(ref _formName, value);
    }

    public string FormBarcode
    {
        get => _formBarcode;
        set => SetField(ref _formBarcode, value);
    }

    public string FormUnitPrice
    {
        get => _formUnitPrice;
        set => SetField(ref _formUnitPrice, value);
    }

    public bool FormIsActive
    {
        get => _formIsActive;
        set => SetField(ref _formIsActive, value);
    }

    /// <summary>
    /// The wording depends on UserRoles.IsBar; FormIsService is the flag this label describes.
    /// </summary>
    public string NoStockLabel => UserRoles.IsBar
        ? "No stock count: food made to order (or a service)"
        : "Service (labour, fitting: no stock)";

    public bool FormIsService
    {
        get => _formIsService;
        set => SetField(ref _formIsService, value);
    }

    public CategoryOption FormCategory
    {
        get => _formCategory;
        // A null from the binding is turned into the None option, so FormCategory is never null
        // and FormCategory.Id can be read without a check.
        set => SetField(ref _formCategory, value ?? CategoryOption.None);
    }

    public TaxOption FormTax
    {
        get => _formTax;
        // Like FormCategory, a null becomes TaxOption.None, so SaveAsync can read FormTax.Id
        // directly.
        set => SetField(ref _formTax, value ?? TaxOption.None);
    }

    public string FormPartNumber
    {
        get => _formPartNumber;
        set => SetField(ref _formPartNumber, value);
    }

    public string FormOemNumber
    {
        get => _formOemNumber;
        set => SetField(ref _formOemNumber, value);
    }

    public string FormBrand
    {
        get => _formBrand;
        set => SetField(ref _formBrand, value);
    }

    public async Task LoadAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ShowStatus("Loading products...");
        try
        {
            var products = await _productsApi.GetProductsAsync(SearchText);
            // The version map is cleared because the fresh list carries each product's current
            // ImageVersion, which CurrentImageVersion falls back to.
            _imageVersions.Clear();
            Products.Clear();
            foreach (var product in products)
            {
                Products.Add(product);
            }
            // The count is spelled out so one product reads "1 product" and every other count,
            // including zero, reads "N products".
            var count = products.Count == 1 ? "1 product" : $"{products.Count} products";
            ShowStatus(string.IsNullOrWhiteSpace(SearchText)
                ? count + "."
                : count + " matching \"" + SearchText.Trim() + "\".");
            // These calls catch their own failures and call ShowError, so a failed category, tax
            // or vehicle load replaces the product count in the status line while the list stays
            // filled.
            await LoadCategoryOptionsAsync();
            await LoadTaxOptionsAsync();
            if (IsAutoShop)
            {
                await LoadVehicleSuggestionsAsync();
            }
        }
        catch (Exception ex)
        {
            ShowError("Could not load products. " + Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void StartNewProduct()
    {
        // The editing product is cleared first, so background loads still running for the previous
        // product see a different id and drop their results.
        SetEditingProduct(null);
        SelectedProduct = null;
        FormSku = "";
        FormName = "";
        FormBarcode = "";
        FormUnitPrice = "";
        FormMaxDiscount = "";
        FormReorderLevel = "";
        FormIsActive = true;
        FormIsService = false;
        FormCategory = CategoryOption.None;
        FormTax = TaxOption.None;
        FormPartNumber = "";
        FormOemNumber = "";
        FormBrand = "";
        FormGenericName = "";
        FormStrength = "";
        FormDoseForm = "";
        FormPrescriptionOnly = false;
        LooseText = "";
        LooseUnit = "Tablet";
        LoosePerPack = "";
        LoosePrice = "";
        FormFitments.Clear();
        ClearFitmentInputs();
        FormThumbnail = null;
        // A new product cannot have a picture yet, so this text tells the user to save it first.
        ImageStatus = "Save the product first, then add its picture.";
        BuyingPrices.Clear();
        // BuyingPrices.Clear raises no notice for HasBuyingPrices, so the notice is raised by
        // hand.
        OnPropertyChanged(nameof(HasBuyingPrices));
    }

    private void StartEdit(ProductDto product)
    {
        // This must come before the background loads below, which read _editingProduct both to
        // decide what to load and to check whether a result is stale.
        SetEditingProduct(product);
        FormSku = product.Sku;
        FormName = product.Name;
        FormBarcode = product.Barcode ?? "";
        // The price is written with two decimals in the current culture, which SaveAsync parses
        // with the same culture, so an unchanged field saves as the same value.
        FormUnitPrice = product.UnitPrice.ToString("0.00", CultureInfo.CurrentCulture);
        // A blank text stands for null. For example 12.5 shows as "12.5" and 10 shows as "10".
        FormMaxDiscount = product.MaxDiscountPercent?.ToString("0.##", CultureInfo.CurrentCulture) ?? "";
        FormReorderLevel = product.ReorderLevel?.ToString("0.###", CultureInfo.CurrentCulture) ?? "";
        FormIsActive = product.IsActive;
        FormIsService = product.IsService;
        // Going through EnsureCategoryOption means a product whose category is now inactive still
        // shows it in the picker instead of losing the choice.
        FormCategory = product.CategoryId is { } categoryId
            ? EnsureCategoryOption(categoryId, product.CategoryName ?? "")
            : CategoryOption.None;
        FormTax = product.TaxCategoryId is { } taxId
            ? EnsureTaxOption(taxId, product.TaxCategoryName ?? "")
            : TaxOption.None;
        FormPartNumber = product.AutoPart?.PartNumber ?? "";
        FormOemNumber = product.AutoPart?.OemNumber ?? "";
        FormBrand = product.AutoPart?.Brand ?? "";
        FormGenericName = product.Pharmacy?.GenericName ?? "";
        FormStrength = product.Pharmacy?.Strength ?? "";
        FormDoseForm = product.Pharmacy?.Form ?? "";
        FormPrescriptionOnly = product.Pharmacy?.PrescriptionOnly ?? false;
        // Loose-unit fields are reset before the load so the previous product's values are not
        // left in view. The load runs only for a pharmacy stocked good, matching CanSellLoose.
        LooseText = "";
        LooseUnit = "Tablet";
        LoosePerPack = "";
        LoosePrice = "";
        if (IsPharmacy && !product.IsService)
        {
            // These loads are started without waiting, so the form opens at once. Each one checks
            // _editingProduct when it finishes and drops its result if another product has been
            // opened.
            _ = LoadLooseAsync(product.Id);
        }
        FormFitments.Clear();
        // A product without auto-part details gives an empty fitment list.
        foreach (var fitment in product.AutoPart?.Fitments ?? Array.Empty<FitmentDto>())
        {
            FormFitments.Add(fitment);
        }
        ClearFitmentInputs();
        _ = LoadBuyingPricesAsync(product.Id);
        _ = LoadThumbnailAsync(product.Id, CurrentImageVersion(product));
    }

    /// <summary>
    /// An entry in _imageVersions wins even when it holds null. After a removal the product shows
    /// no picture, even though the list may still carry its old version.
    /// </summary>
    private long? CurrentImageVersion(ProductDto product) =>
        _imageVersions.TryGetValue(product.Id, out var version) ? version : product.ImageVersion;

    private async Task SaveAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // The price must parse in the current culture. Unlike the two optional fields below, a
        // blank price is refused.
        if (!decimal.TryParse(FormUnitPrice, NumberStyles.Number, CultureInfo.CurrentCulture, out var unitPrice))
        {
            ShowError("Enter a valid unit price, for example 450.00.");
            return;
        }

        decimal? maxDiscount = null;
        // A blank field becomes null, meaning no limit; any other text must parse as a number.
        if (!string.IsNullOrWhiteSpace(FormMaxDiscount))
        {
            if (!decimal.TryParse(FormMaxDiscount, NumberStyles.Number, CultureInfo.CurrentCulture, out var discount))
            {
                ShowError("Enter the maximum discount as a percentage, e.g. 10, or leave it empty.");
                return;
            }
            maxDiscount = discount;
        }

        decimal? reorderLevel = null;
        if (!string.IsNullOrWhiteSpace(FormReorderLevel))
        {
            if (!decimal.TryParse(FormReorderLevel, NumberStyles.Number, CultureInfo.CurrentCulture, out var level))
            {
                ShowError("Enter the low-stock level as a number, e.g. 2, or leave it empty.");
                return;
            }
            reorderLevel = level;
        }

        // A blank barcode is sent as null; any other value is sent as typed, without trimming.
        var barcode = string.IsNullOrWhiteSpace(FormBarcode) ? null : FormBarcode;
        var categoryId = FormCategory.Id;
        // Auto-part details are sent only for an auto shop and pharmacy details only for a
        // pharmacy; for other business types both are null. Blank pharmacy texts become null.
        var autoPart = IsAutoShop
            ? new AutoPartDto(FormPartNumber, FormOemNumber, FormBrand, FormFitments.ToList())
            : null;
        var pharmacy = IsPharmacy
            ? new PharmacyDto(
                string.IsNullOrWhiteSpace(FormGenericName) ? null : FormGenericName.Trim(),
                string.IsNullOrWhiteSpace(FormStrength) ? null : FormStrength.Trim(),
                string.IsNullOrWhiteSpace(FormDoseForm) ? null : FormDoseForm.Trim(),
                FormPrescriptionOnly)
            : null;

        IsBusy = true;
        ShowStatus("Saving product...");
        try
        {
            ProductDto saved;
            if (_editingProduct is { } editing)
            {
                // An update does not send FormSku, so the SKU of an existing product is not
                // changed by editing that field. The version sent is the one the product had when
                // it was loaded into the form.
                saved = await _productsApi.UpdateProductAsync(editing.Id, new UpdateProductDto(FormName, barcode,
                    unitPrice, maxDiscount, reorderLevel, FormIsActive, FormIsService, categoryId, FormTax.Id,
                    editing.Version, autoPart, pharmacy));
            }
            else
            {
                saved = await _productsApi.CreateProductAsync(new CreateProductDto(FormSku, FormName, barcode,
                    unitPrice, maxDiscount, reorderLevel, FormIsService, categoryId, FormTax.Id, autoPart, pharmacy));
            }

            // This is read before StartNewProduct, which clears the editing product, so the
            // message can still say "Saved" or "Added".
            var wasEditing = IsEditing;
            StartNewProduct();
            // LoadAsync returns at once while IsBusy is set, so the flag is cleared first;
            // otherwise the list would not reload after a save.
            IsBusy = false;
            await LoadAsync();
            // This is set after LoadAsync so the save message replaces the product count that
            // LoadAsync wrote.
            ShowStatus(wasEditing ? "Saved \"" + saved.Name + "\"." : "Added \"" + saved.Name + "\".");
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

    private void SetEditingProduct(ProductDto? product)
    {
        // Every property that depends on the editing product gets a change notice here, so this is
        // the only place the field should change.
        _editingProduct = product;
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(FormTitle));
        OnPropertyChanged(nameof(SaveButtonText));
        OnPropertyChanged(nameof(CanSellLoose));
    }

    /// <summary>
    /// The cases are tried in order; any exception that is not one of these three types shows its
    /// own message.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        ApiRequestException api => api.Message,
        HttpRequestException => "The server could not be reached.",
        TaskCanceledException => "The server took too long to respond.",
        _ => ex.Message,
    };

    private void ShowStatus(string message)
    {
        // ShowStatus and ShowError share one message; HasError tells which kind it currently is.
        HasError = false;
        StatusMessage = message;
    }

    private void ShowError(string message)
    {
        HasError = true;
        StatusMessage = message;
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Unchanged values raise no event, and the bool result lets setters such as FitmentMake
        // and FormThumbnail run extra work only on a real change.
        if (Equals(field, value))
        {
            return false;
        }
        field = value;
        // CallerMemberName fills in the calling property's name, so setters do not pass it
        // themselves.
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged(string? propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>Whether the product being edited is a service (no stock).</summary>
    private bool IsService => _editingProduct?.IsService ?? false;
}
