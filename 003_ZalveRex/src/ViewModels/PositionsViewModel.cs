using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// The whole of the Positions screen: the list of positions on the left and, on
/// the right, the screens and buttons a position can be given.
/// </summary>
public sealed class PositionsViewModel : ViewModelBase
{
    private readonly PositionsApiClient _api;
    private readonly IDialogService _dialogs;

    private PositionDto? _selected;
    private IReadOnlyList<PermissionInfoDto> _catalogue = Array.Empty<PermissionInfoDto>();
    private string _formName = "";

    /// <summary>
    /// Raised after a position has been saved or removed.
    /// </summary>
    public event Action? Changed;

    public PositionsViewModel(PositionsApiClient api, IDialogService dialogs)
    {
        _api = api;
        _dialogs = dialogs;

        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        NewCommand = new RelayCommand(_ => StartNew());
        SaveCommand = new RelayCommand(async _ => await SaveAsync());
        DeleteCommand = new RelayCommand(async _ => await DeleteAsync());
    }

    // ------------------------------------------------------------------ data

    /// <summary>The list on the left: one line for each position.</summary>
    public ObservableCollection<PositionDto> Positions { get; } = new();

    /// <summary>
    /// Every permission there is (from the server), each with a tick beside it -
    /// the tick is on when the position being edited keeps that permission. A
    /// new position starts with every tick off.
    /// </summary>
    public ObservableCollection<PermissionRow> Rows { get; } = new();

    /// <summary>The same list again, for reading it in code (to find the groups in it).</summary>
    public IReadOnlyList<PermissionInfoDto> Catalogue => _catalogue;

    public ICommand RefreshCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }

    /// <summary>
    /// The position being edited, or none when adding a new one (in which case
    /// the form is blank and Save adds one). Choosing one fills the form with its
    /// name and ticks its permissions.
    /// </summary>
    public PositionDto? Selected
    {
        get => _selected;
        set
        {
            // Setting null, or the same position again, leaves the form as it is. StartNew raises
            // Selected itself so that it can clear the form.
            if (!SetField(ref _selected, value) || value is null) return;

            FormName = value.Name;
            Tick(value.Permissions);
            Raise();
        }
    }

    /// <summary>Whether there is a position to edit (otherwise the form adds one).</summary>
    public bool IsEditing => _selected is not null;

    public string FormTitle => _selected is null ? "New position" : "Edit \"" + _selected.Name + "\"";
    public string SaveText => _selected is null ? "Add position" : "Save changes";

    /// <summary>
    /// What the position is called (blank = still not said).
    /// </summary>
    public string FormName
    {
        get => _formName;
        set => SetField(ref _formName, value ?? "");
    }

    // --------------------------------------------------------------- commands

    /// <summary>
    /// Loads the list from the server (and the list of permissions to tick, once).
    /// Selects the position being edited again in the new list, or the first one, or
    /// a blank form when there are none. Shows any problem instead.
    /// </summary>
    public async Task LoadAsync()
    {
        // A second load, save or remove while one is running is ignored rather than queued.
        if (IsBusy) return;

        IsBusy = true;

        try
        {
            // The permission list is fetched only while it is still empty, so a server that sends
            // none is asked again on every load.
            if (_catalogue.Count == 0)
            {
                _catalogue = await _api.GetPermissionsAsync();
                Rows.Clear();
                foreach (var row in PermissionRow.From(_catalogue)) Rows.Add(row);
            }

            var keep = _selected?.Id;
            var fresh = await _api.GetPositionsAsync();

            Positions.Clear();
            foreach (var position in fresh) Positions.Add(position);

            // Clearing the field first makes the Selected setter below see a change even when the
            // same position comes back, so the form is filled again from the fresh copy.
            _selected = null;

            // The kept position is found again by Id, because the reloaded list holds new objects.
            // When it is gone, the first one is picked, and with an empty list the form goes blank
            // for adding.
            if (keep is { } id && Positions.FirstOrDefault(p => p.Id == id) is { } found)
                Selected = found;
            else if (Positions.Count > 0)
                Selected = Positions[0];
            else
                StartNew();

            ShowStatus($"{fresh.Count} positions. Give each person one on Users; give extra permissions for a while there too.");
        }
        catch (Exception ex)
        {
            ShowError("Could not load positions. " + Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Clears the selection, so the form is blank and Save adds a new one.</summary>
    private void StartNew()
    {
        _selected = null;
        OnPropertyChanged(nameof(Selected));
        FormName = "";
        Tick(Array.Empty<string>());
        Raise();
    }

    /// <summary>Puts a tick beside every permission given, and takes off the rest.</summary>
    private void Tick(IEnumerable<string> keys)
    {
        // A key given twice counts once, and a key that no row has is ignored.
        var have = keys.ToHashSet();
        foreach (var row in Rows) row.IsChecked = have.Contains(row.Key);
    }

    private void Raise()
    {
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(FormTitle));
        OnPropertyChanged(nameof(SaveText));
    }

    /// <summary>
    /// Saves the form: changes the position being edited, or adds a new one when
    /// none is selected. Then reloads the list, selects the saved position again and
    /// says what was saved. Shows any problem instead (the server checks the form;
    /// nothing is saved then).
    /// </summary>
    private async Task SaveAsync()
    {
        if (IsBusy) return;

        // The ticks are read before the call, so later clicks during the save are not sent.
        var picked = Rows.Where(r => r.IsChecked).Select(r => r.Key).ToList();
        IsBusy = true;
        ShowStatus("Saving...");

        try
        {
            // The name is trimmed before sending. A blank name is left for the server to refuse.
            var saved = _selected is { } position
                ? await _api.UpdateAsync(position.Id, FormName.Trim(), picked)
                : await _api.CreateAsync(FormName.Trim(), picked);

            // The saved position goes in as the one to keep, so LoadAsync selects it again. For a
            // new one this is the only way its Id reaches the reload.
            _selected = saved;
            // LoadAsync returns at once while IsBusy is set, so the flag is dropped before the
            // reload.
            IsBusy = false;
            await LoadAsync();
            // Changed is raised only after the list shows the saved state. It is not raised when
            // saving fails.
            Changed?.Invoke();

            ShowStatus($"Saved \"{saved.Name}\". It counts at once for the {saved.UsersText} holding it " +
                       "(new screens show after they sign in again).");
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
    /// Removes the position being edited, after asking. Shows the server's answer
    /// (a position that is still held says so) instead of any problem.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (_selected is not { } position || IsBusy) return;
        // Nothing is sent when the user says no, and IsBusy is never set.
        if (!_dialogs.Confirm($"Remove the position \"{position.Name}\"?", "Positions")) return;

        IsBusy = true;

        try
        {
            await _api.DeleteAsync(position.Id);

            // The removed position must not be kept, so the reload selects the first one that
            // remains.
            _selected = null;
            // The busy flag is cleared before LoadAsync for the same reason as in SaveAsync.
            IsBusy = false;
            await LoadAsync();
            Changed?.Invoke();
            ShowStatus($"Removed \"{position.Name}\".");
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
