/*
 * Lists the business's shops besides the main one from the shops API and edits them through one
 * form of bound fields. Selecting a shop copies it into the form and makes it the edit target;
 * NewShopCommand clears both. SaveCommand sends the trimmed form as an update of the edit target,
 * or as a new shop when there is none. It then reloads the list, asks the shared ShopSession to
 * reload, and reselects the saved shop by id. The availability text is read from the session and
 * re-announced after each load.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>The Shops screen: the business's other shops (branches), list plus add/edit form.</summary>
public sealed class ShopsViewModel : ViewModelBase
{
    private readonly ShopsApiClient _api;
    private readonly ShopSession _session;
    private ShopDto? _selectedShop;
    private ShopDto? _editingShop;
    private string _formCode = "";
    private string _formName = "";
    private string _formAddress = "";
    private string _formPhone = "";
    private bool _formIsActive = true;

    public ShopsViewModel(ShopsApiClient api, ShopSession session)
    {
        _api = api;
        _session = session;
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        NewShopCommand = new RelayCommand(_ => StartNew());
        SaveCommand = new RelayCommand(async _ => await SaveAsync());
    }

    public ObservableCollection<ShopDto> Shops { get; } = [];

    public ICommand RefreshCommand { get; }
    public ICommand NewShopCommand { get; }
    public ICommand SaveCommand { get; }

    /// <summary>Whether the licence allows more than one shop.</summary>
    public bool IsAvailable => _session.IsAvailable;
    public string AvailabilityText => IsAvailable
        ? "Each shop keeps its own stock and sales; the main shop is always there."
        : "The licence is for one shop. More shops come with a licence that includes them.";

    public ShopDto? SelectedShop
    {
        get => _selectedShop;
        set
        {
            // Setting the same item or null stops here, so clearing the selection leaves the form
            // and edit target to the caller.
            if (!SetField(ref _selectedShop, value) || value is null) return;
            // The edit target is the selected record itself, so Save updates that shop's Id even
            // after the list is reloaded.
            SetEditing(value);
            FormCode = value.Code;
            FormName = value.Name;
            FormAddress = value.Address;
            FormPhone = value.Phone;
            FormIsActive = value.IsActive;
        }
    }

    public bool IsEditing => _editingShop is not null;
    public string FormTitle => IsEditing ? "Edit shop" : "Add shop";
    public string SaveButtonText => IsEditing ? "Save changes" : "Add shop";

    public string FormCode { get => _formCode; set => SetField(ref _formCode, value ?? ""); }
    public string FormName { get => _formName; set => SetField(ref _formName, value ?? ""); }
    public string FormAddress { get => _formAddress; set => SetField(ref _formAddress, value ?? ""); }
    public string FormPhone { get => _formPhone; set => SetField(ref _formPhone, value ?? ""); }
    public bool FormIsActive { get => _formIsActive; set => SetField(ref _formIsActive, value); }

    public async Task LoadAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ShowStatus("Loading shops...");
        try
        {
            var shops = await _api.GetShopsAsync();
            Shops.Clear();
            foreach (var shop in shops) Shops.Add(shop);
            // These two read the session, which raises no notice of its own here, so they are
            // re-announced after every load.
            OnPropertyChanged(nameof(IsAvailable));
            OnPropertyChanged(nameof(AvailabilityText));
            // The count excludes the main shop: 1 gives the singular text, while 0 or 3 give "0
            // shops…" and "3 shops…".
            ShowStatus(shops.Count == 1 ? "1 shop besides the main shop." : $"{shops.Count} shops besides the main shop.");
        }
        catch (Exception ex)
        {
            ShowError("Could not load the shops. " + Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void StartNew()
    {
        // Clearing the edit target first makes the next Save a create. Setting the selection to
        // null only stores it, so the fields are reset one by one below.
        SetEditing(null);
        SelectedShop = null;
        FormCode = "";
        FormName = "";
        FormAddress = "";
        FormPhone = "";
        FormIsActive = true;
    }

    private async Task SaveAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ShowStatus("Saving shop...");
        try
        {
            var request = new SaveShopDto(_formCode.Trim(), _formName.Trim(), _formAddress.Trim(), _formPhone.Trim(), _formIsActive);
            // With an edit target this is an update by its Id; otherwise it creates a shop.
            var saved = _editingShop is { } shop
                ? await _api.UpdateShopAsync(shop.Id, request)
                : await _api.CreateShopAsync(request);
            // LoadAsync returns at once while IsBusy is set, so the flag is cleared here or the
            // list would not reload.
            IsBusy = false;
            await LoadAsync();
            // The till's shop list and picker follow the change.
            try { await _session.LoadAsync(); } catch (Exception) { /* the list here is already fresh */ }
            // The lookup finds the reloaded record by Id, and the setter makes it the edit target,
            // so a further Save updates it. If the lookup fails, the selection becomes null and
            // the edit target is left as it was.
            SelectedShop = Shops.FirstOrDefault(s => s.Id == saved.Id);
            ShowStatus($"Saved {saved.Name}.");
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

    /// <summary>
    /// The title, button text and IsEditing all derive from the edit target, so all three are
    /// announced together.
    /// </summary>
    private void SetEditing(ShopDto? shop)
    {
        _editingShop = shop;
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(FormTitle));
        OnPropertyChanged(nameof(SaveButtonText));
    }
}
