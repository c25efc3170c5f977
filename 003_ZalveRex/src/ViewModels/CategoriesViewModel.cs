/*
 * Keeps a list of categories in step with the server and drives one form that either adds a
 * category or edits the selected one. Selecting a category copies its values into the form and
 * switches to edit mode, while StartNew switches back to add mode. Loading, saving and adding the
 * common set all go through the categories API client, and the IsBusy flag keeps loads and saves
 * from running at the same time. Every outcome ends in StatusMessage, with HasError telling a
 * failure from a success.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>Manages the business's product categories (list plus create/edit form). Products are filed under one of these.</summary>
public sealed class CategoriesViewModel : INotifyPropertyChanged
{
    private readonly CategoriesApiClient _categoriesApi;
    private bool _isBusy;
    private bool _hasError;
    private CategoryDto? _selectedCategory;
    private CategoryDto? _editingCategory; // null means "add new"; set to the category itself while editing
    private string _statusMessage = "";
    private string _formName = "";
    private bool _formIsActive = true;

    public CategoriesViewModel(CategoriesApiClient categoriesApi)
    {
        _categoriesApi = categoriesApi;
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        SaveCommand = new RelayCommand(async _ => await SaveAsync());
        NewCategoryCommand = new RelayCommand(_ => StartNew());
        AddCommonCommand = new RelayCommand(async _ => await AddCommonAsync());
    }

    public ObservableCollection<CategoryDto> Categories { get; } = new();

    public ICommand RefreshCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand NewCategoryCommand { get; }
    public ICommand AddCommonCommand { get; }

    private async Task AddCommonAsync()
    {
        if (IsBusy) return;
        try
        {
            var r = await _categoriesApi.AddCommonAsync();
            await LoadAsync();
            // The list is reloaded before the status is shown, and the rename hint appears only
            // when the server added at least one category.
            ShowStatus(r.Message + (r.Added > 0 ? " Rename or deactivate any you don't need." : ""));
        }
        catch (Exception ex) { ShowError(ex.Message); }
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

    public CategoryDto? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // SetField returns false when the same category is picked again, so edits typed into
            // the form are kept. Clearing the selection to null leaves the form and edit mode as
            // they are.
            if (!SetField(ref _selectedCategory, value)) return;
            if (value is not null)
            {
                SetEditing(value);
                FormName = value.Name;
                FormIsActive = value.IsActive;
            }
        }
    }

    public bool IsEditing => _editingCategory is not null;
    public string FormTitle => IsEditing ? "Edit category" : "Add category";
    public string SaveButtonText => IsEditing ? "Save changes" : "Add category";

    public string FormName
    {
        get => _formName;
        set => SetField(ref _formName, value);
    }

    public bool FormIsActive
    {
        get => _formIsActive;
        set => SetField(ref _formIsActive, value);
    }

    public async Task LoadAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ShowStatus("Loading categories...");
        try
        {
            var items = await _categoriesApi.GetCategoriesAsync();
            // The list is cleared only after the fetch succeeds, so a failed load keeps the old
            // rows on screen.
            Categories.Clear();
            foreach (var item in items) Categories.Add(item);
            // For example, 1 item gives "1 category." and 3 items give "3 categories.".
            ShowStatus(items.Count == 1 ? "1 category." : $"{items.Count} categories.");
        }
        catch (Exception ex)
        {
            ShowError($"Could not load categories. {Describe(ex)}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void StartNew()
    {
        SetEditing(null);
        SelectedCategory = null;
        FormName = "";
        FormIsActive = true;
    }

    private async Task SaveAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ShowStatus("Saving category...");
        try
        {
            CategoryDto saved;
            // The category being edited decides between update and create. A create sends only the
            // name, so the active box is not passed for a new category.
            if (_editingCategory is { } editing)
            {
                saved = await _categoriesApi.UpdateCategoryAsync(editing.Id, new SaveCategoryDto(FormName, FormIsActive));
            }
            else
            {
                saved = await _categoriesApi.CreateCategoryAsync(FormName);
            }

            // Captured before StartNew, which resets edit mode, so the message can still say Saved
            // or Added.
            var wasEditing = IsEditing;
            StartNew();
            // LoadAsync returns at once while IsBusy is set, so the flag is cleared first. The
            // finally block clears it again if anything throws.
            IsBusy = false; // let LoadAsync run
            await LoadAsync();
            // Replaces the count message that LoadAsync just set.
            ShowStatus(wasEditing
                ? $"Saved \"{saved.Name}\"."
                : $"Added \"{saved.Name}\".");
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
    /// Raises the three properties derived from the edit target, since none of them has its own
    /// setter.
    /// </summary>
    private void SetEditing(CategoryDto? category)
    {
        _editingCategory = category;
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(FormTitle));
        OnPropertyChanged(nameof(SaveButtonText));
    }

    /// <summary>
    /// Maps an exception to the text the user sees. The server's own message is used for API
    /// errors, and fixed wording covers connection failures and timeouts.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        ApiRequestException api => api.Message,
        HttpRequestException => "The server could not be reached.",
        TaskCanceledException => "The server took too long to respond.",
        _ => ex.Message
    };

    private void ShowStatus(string message)
    {
        HasError = false;
        StatusMessage = message;
    }

    private void ShowError(string message)
    {
        HasError = true;
        StatusMessage = message;
    }

    /// <summary>
    /// Returns true only when the value actually changed, and raises PropertyChanged under the
    /// calling property's name.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged(string? propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public event PropertyChangedEventHandler? PropertyChanged;
}
