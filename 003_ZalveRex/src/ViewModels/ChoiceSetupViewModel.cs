using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// Owner setup for choice groups ("Starch: ugali / nshima", "Ice: with / without",
/// "Side: yes / no"). A group holds the options and the dishes that ask it.
/// </summary>
public sealed class ChoiceSetupViewModel : ViewModelBase
{
    private readonly BarApiClient _api;
    private readonly ProductsApiClient _productsApi;

    private ChoiceGroupDto? _selectedGroup;
    private Guid? _groupId;                 // null = creating a new group
    private bool _onlyTicked;
    private string _name = "";
    private bool _pickOne = true;
    private bool _required = true;
    private bool _active = true;
    private string _optionsText = "";
    private string _productFilter = "";

    public ChoiceSetupViewModel(BarApiClient api, ProductsApiClient productsApi)
    {
        _api = api;
        _productsApi = productsApi;

        NewCommand = new RelayCommand(_ => Edit(null));
        SaveCommand = new RelayCommand(async _ => await SaveAsync());

        ProductsView = CollectionViewSource.GetDefaultView(Products);
        // The filter reads the fields live, so any change to _onlyTicked or _productFilter needs
        // ProductsView.Refresh() before the list shows it.
        ProductsView.Filter = o => o is CheckOption option
            && (!_onlyTicked || option.IsChecked)
            && (_productFilter.Length == 0
                || option.Text.Contains(_productFilter, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Every choice group.</summary>
    public ObservableCollection<ChoiceGroupDto> Groups { get; } = [];

    /// <summary>Every active product: the ones that ask, ticked or not.</summary>
    public ObservableCollection<CheckOption> Products { get; } = [];
    public ICollectionView ProductsView { get; }

    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }

    public ChoiceGroupDto? SelectedGroup
    {
        get => _selectedGroup;
        set { if (SetField(ref _selectedGroup, value) && value != null) Edit(value); }
    }

    public string FormTitle => _groupId == null ? "New choice" : "Change choice";

    public string Name { get => _name; set => SetField(ref _name, value); }
    public bool Required { get => _required; set => SetField(ref _required, value); }
    public bool Active { get => _active; set => SetField(ref _active, value); }

    /// <summary>The answers, one a line, each with its extra price after a comma.</summary>
    public string OptionsText { get => _optionsText; set => SetField(ref _optionsText, value); }

    public bool PickOne
    {
        get => _pickOne;
        set { if (SetField(ref _pickOne, value)) OnPropertyChanged(nameof(PickAny)); }
    }

    /// <summary>The inverse of PickOne.</summary>
    public bool PickAny { get => !_pickOne; set => PickOne = !value; }

    public string ProductFilter
    {
        get => _productFilter;
        set { if (SetField(ref _productFilter, value?.Trim() ?? "")) ProductsView.Refresh(); }
    }

    public bool OnlyTicked
    {
        get => _onlyTicked;
        set { if (SetField(ref _onlyTicked, value)) ProductsView.Refresh(); }
    }

    public async Task LoadAsync()
    {
        var groups = await _api.GetChoicesAsync();
        var products = (await _productsApi.GetProductsAsync())
            .Where(p => p.IsActive).OrderBy(p => p.Name).ToList();

        Groups.Clear();
        foreach (var group in groups) Groups.Add(group);

        Products.Clear();
        foreach (var product in products)
            Products.Add(new CheckOption(product.Id, product.Name));

        // Re-points the form at the group being edited after a reload, or starts a new one when it
        // is gone or was never saved.
        Edit(_groupId is { } id ? Groups.FirstOrDefault(g => g.Id == id) : null);
    }

    /// <summary>Point the form at a group (null starts a new one).</summary>
    private void Edit(ChoiceGroupDto? group)
    {
        _groupId = group?.Id;

        Name = group?.Name ?? "";
        PickOne = group?.PickOne ?? true;
        Required = group?.Required ?? true;
        Active = group?.IsActive ?? true;

        // One line per answer; the extra after a comma, left out when there is none,
        // which is the shape SaveAsync reads back.
        OptionsText = group == null ? "" : string.Join(
            Environment.NewLine,
            group.Options.Select(o => o.ExtraPrice > 0
                ? $"{o.Name}, {o.ExtraPrice.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}"
                : o.Name));

        var ticked = group?.ProductIds.ToHashSet() ?? [];
        // Ticks are rebuilt from the group on every edit, so unsaved ticks on another group are
        // dropped.
        foreach (var product in Products) product.IsChecked = ticked.Contains((Guid)product.Value);

        ProductsView.Refresh();
        OnPropertyChanged(nameof(FormTitle));

        if (group == null) ShowStatus("A new choice: give it a name and its options, tick the dishes, then Save.");
    }

    private async Task SaveAsync()
    {
        if (IsBusy) return;

        // The optional extra after a comma; the part before it can hold commas
        // itself, so only one that is a number counts as a price.
        var kept = Groups.FirstOrDefault(g => g.Id == _groupId)?.Options ?? [];
        // Splitting on '\n' and trimming also handles "\r\n" from Environment.NewLine.
        var lines = OptionsText.Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0);
        var options = new List<SaveChoiceOptionDto>();
        foreach (var line in lines)
        {
            // The last comma decides, so "Rice, beans, 5" gives the name "Rice, beans" with an
            // extra of 5.
            var comma = line.LastIndexOf(',');
            string name = line;
            decimal extra = 0;
            // A leading "+" or "K" is stripped, so "Chips, +K 10" gives 10. A tail that is not a
            // number keeps the whole line as the name with no extra.
            if (comma > 0 && decimal.TryParse(
                    line[(comma + 1)..].Trim().TrimStart('+', 'K', 'k').Trim(),
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var parsed))
            {
                name = line[..comma].Trim();
                extra = parsed;
            }

            // Reuse the id of an existing answer with the same name.
            var existing = kept.FirstOrDefault(o =>
                string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
            // Existing answers keep their ids when renamed only by case. Any other rename sends a
            // null id, a new answer.
            options.Add(new SaveChoiceOptionDto(existing?.Id, name, extra));
        }

        // The options are parsed before this check, so a text that is all blank lines counts as
        // none.
        if (Name.Trim().Length == 0 || options.Count == 0)
        {
            ShowError("Give the choice a name (e.g. Starch) and at least one option, one per line.");
            return;
        }

        IsBusy = true;
        try
        {
            var productIds = Products.Where(p => p.IsChecked).Select(p => (Guid)p.Value).ToList();
            var dto = new SaveChoiceGroupDto(
                Name.Trim(), PickOne, Required, 0, Active, options, productIds);

            var saved = await _api.SaveChoiceGroupAsync(_groupId, dto);
            _groupId = saved.Id;
            // LoadAsync runs while IsBusy is still false. Without this line Refresh would see busy
            // and do nothing.
            IsBusy = false;

            await LoadAsync();
            ShowStatus($"Saved \"{saved.Name}\": {saved.ProductIds.Count} dishes ask it. "
                + "The tills use it after their next refresh or sign-in.");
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
