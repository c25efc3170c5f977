/*
 * Lists the tax categories from their API client and edits them through a form. Selecting a
 * category fills the form and makes it the edit target; NewTaxCommand clears both. The rate stays
 * as typed text and is parsed only on save. Save creates or updates, reloads the list and
 * reselects by id. AddCommonCommand asks the server to add its common categories, reloads, and
 * shows the server's message.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>The Taxes screen: the tax categories (list plus add/edit form) that products carry.</summary>
public sealed class TaxesViewModel : ViewModelBase
{
    private readonly TaxCategoriesApiClient _api;
    private TaxCategoryDto? _selectedTax;
    private TaxCategoryDto? _editingTax;
    private string _formName = "";
    private string _formRate = "";
    private bool _formIsActive = true;

    public TaxesViewModel(TaxCategoriesApiClient api)
    {
        _api = api;
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        NewTaxCommand = new RelayCommand(_ => StartNew());
        SaveCommand = new RelayCommand(async _ => await SaveAsync());
        AddCommonCommand = new RelayCommand(async _ => await AddCommonAsync());
    }

    public ObservableCollection<TaxCategoryDto> Taxes { get; } = [];

    public ICommand RefreshCommand { get; }
    public ICommand NewTaxCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand AddCommonCommand { get; }

    public TaxCategoryDto? SelectedTax
    {
        get => _selectedTax;
        set
        {
            if (!SetField(ref _selectedTax, value) || value is null) return;
            SetEditing(value);
            FormName = value.Name;
            // "0.##" drops trailing zeros and keeps at most two decimals: 16.00 shows as "16",
            // 7.50 as "7.5". Both this and the parse in SaveAsync use the current culture's
            // decimal separator.
            FormRate = value.RatePercent.ToString("0.##");
            FormIsActive = value.IsActive;
        }
    }

    public bool IsEditing => _editingTax is not null;
    public string FormTitle => IsEditing ? "Edit tax" : "Add tax";
    public string SaveButtonText => IsEditing ? "Save changes" : "Add tax";

    public string FormName { get => _formName; set => SetField(ref _formName, value ?? ""); }
    /// <summary>The rate in percent as typed, e.g. 16.</summary>
    public string FormRate { get => _formRate; set => SetField(ref _formRate, value ?? ""); }
    public bool FormIsActive { get => _formIsActive; set => SetField(ref _formIsActive, value); }

    public async Task LoadAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ShowStatus("Loading taxes...");
        try
        {
            // A null reply is treated as an empty list, which shows "0 taxes.".
            var items = await _api.GetAsync() ?? [];
            Taxes.Clear();
            foreach (var item in items) Taxes.Add(item);
            ShowStatus(items.Count == 1 ? "1 tax." : $"{items.Count} taxes.");
        }
        catch (Exception ex)
        {
            ShowError("Could not load taxes. " + Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void StartNew()
    {
        SetEditing(null);
        SelectedTax = null;
        FormName = "";
        FormRate = "";
        FormIsActive = true;
    }

    private async Task SaveAsync()
    {
        if (IsBusy) return;
        // The check runs before IsBusy is set, so a bad entry leaves the screen usable. Example: "
        // 16% " trims to "16%", TrimEnd('%') leaves "16", and 16 is sent. The rate is not
        // range-checked here.
        if (!decimal.TryParse(_formRate.Trim().TrimEnd('%'), out var rate))
        {
            ShowError("Type the rate in percent, e.g. 16.");
            return;
        }
        IsBusy = true;
        ShowStatus("Saving tax...");
        try
        {
            var request = new SaveTaxCategoryDto(_formName.Trim(), rate, _formIsActive);
            var saved = _editingTax is { } tax
                ? await _api.UpdateAsync(tax.Id, request)
                : await _api.CreateAsync(request);
            // LoadAsync returns at once while busy, so the flag is cleared before reloading.
            IsBusy = false;
            await LoadAsync();
            // A null reply skips the reselect; otherwise the reloaded record becomes the selection
            // and the edit target.
            if (saved is not null) SelectedTax = Taxes.FirstOrDefault(t => t.Id == saved.Id);
            ShowStatus($"Saved {saved?.Display}.");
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

    private async Task AddCommonAsync()
    {
        // This checks IsBusy but does not set it, so the LoadAsync after the server call is not
        // blocked.
        if (IsBusy) return;
        try
        {
            var result = await _api.AddCommonAsync();
            await LoadAsync();
            if (result is not null) ShowStatus(result.Message);
        }
        catch (Exception ex)
        {
            ShowError(Describe(ex));
        }
    }

    private void SetEditing(TaxCategoryDto? tax)
    {
        // The three derived properties all depend on the edit target and are announced together.
        _editingTax = tax;
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(FormTitle));
        OnPropertyChanged(nameof(SaveButtonText));
    }
}
