/*
 * Shows the paired tills from one TillsDto, which also carries the licence limit and this
 * computer's name, addresses and port for SummaryText. The row commands take the TillDto as their
 * parameter. Rename asks for a name through the dialog service, toggle flips IsActive, and remove
 * asks for confirmation first; each saves through the API and then reloads. A pairing code is
 * fetched on demand and held for PairingText.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// The Tills panel of Settings: the other computers that sell through this one, a pairing code
/// for a new till, and renaming, switching off or removing a till.
/// </summary>
public sealed class TillsSettingsViewModel : ViewModelBase
{
    private readonly TillsApiClient _api;
    private readonly IDialogService _dialogs;
    private TillsDto? _tills;
    private PairingCodeDto? _pairing;

    public TillsSettingsViewModel(TillsApiClient api, IDialogService dialogs)
    {
        _api = api;
        _dialogs = dialogs;
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        NewPairingCodeCommand = new RelayCommand(async _ => await NewPairingCodeAsync());
        // The row passes its TillDto as the command parameter; any other parameter does nothing.
        RenameCommand = new RelayCommand(async p => { if (p is TillDto till) await RenameAsync(till); });
        ToggleCommand = new RelayCommand(async p => { if (p is TillDto till) await ToggleAsync(till); });
        RemoveCommand = new RelayCommand(async p => { if (p is TillDto till) await RemoveAsync(till); });
    }

    public ObservableCollection<TillDto> Tills { get; } = [];

    public ICommand RefreshCommand { get; }
    public ICommand NewPairingCodeCommand { get; }
    public ICommand RenameCommand { get; }
    public ICommand ToggleCommand { get; }
    public ICommand RemoveCommand { get; }

    /// <summary>How many tills the licence allows, and where tills find this computer.</summary>
    public string SummaryText => _tills is not { } t ? ""
        : $"{t.Tills.Count} till(s) paired; the licence allows {t.MaxTills}. This computer: {t.ComputerName} ({string.Join(", ", t.Addresses)}, port {t.Port}).";

    /// <summary>
    /// Nothing here clears _pairing, so the last code stays shown until a new one replaces it;
    /// PairingText shows its expiry in local time as hours and minutes.
    /// </summary>
    public bool HasPairingCode => _pairing is not null;
    public string PairingText => _pairing is not { } p ? ""
        : $"On the new till, type {p.Code} (valid until {p.ExpiresAt.ToLocalTime():HH:mm}). Main computer: {p.ComputerName}, {string.Join(" or ", p.Addresses)}.";

    public async Task LoadAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            _tills = await _api.GetAsync();
            Tills.Clear();
            foreach (var till in _tills.Tills) Tills.Add(till);
            OnPropertyChanged(nameof(SummaryText));
            // An empty status clears any message left from an earlier action.
            ShowStatus("");
        }
        catch (Exception ex)
        {
            ShowError("Could not load the tills. " + Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task NewPairingCodeAsync()
    {
        try
        {
            _pairing = await _api.CreatePairingCodeAsync();
            OnPropertyChanged(nameof(HasPairingCode));
            OnPropertyChanged(nameof(PairingText));
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private async Task RenameAsync(TillDto till)
    {
        var name = _dialogs.AskText("Rename till", "The till's name:", till.Name, required: true, okText: "Rename");
        // Null means the dialog was cancelled; nothing is saved.
        if (name is null) return;
        try
        {
            // Rename sends null in the active slot, while ToggleAsync sends the name unchanged
            // with the flipped flag.
            await _api.SaveAsync(till.Id, name.Trim(), null);
            await LoadAsync();
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private async Task ToggleAsync(TillDto till)
    {
        try
        {
            await _api.SaveAsync(till.Id, till.Name, !till.IsActive);
            await LoadAsync();
            // till is the record from before the reload, so its IsActive is the old state: a till
            // that was on reads "switched off".
            ShowStatus(till.Name + (till.IsActive ? " switched off." : " switched on."));
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private async Task RemoveAsync(TillDto till)
    {
        // Declining the confirmation returns before any API call.
        if (!_dialogs.Confirm($"Remove {till.Name}? It has to be paired again to sell.", "Tills")) return;
        try
        {
            await _api.RemoveAsync(till.Id);
            await LoadAsync();
            ShowStatus(till.Name + " removed.");
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }
}
