/*
 * Collects the first-time setup answers in bound properties, each falling back to a default when
 * the binding passes null, and on FinishCommand sends them to the setup API client as one
 * CompleteSetupDto. FinishAsync ignores a second call while busy. It trims the typed text and
 * turns the owner-app flag into a one-item or empty list. It leaves out an unset tax status and,
 * for anything but a bar or restaurant, the bar focus. On success it stores the server's status in
 * Result and raises Completed; on failure it only shows the error.
 */
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Contracts;
using ZalveRex.Net;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// First-time setup: the business's name, kind, phone and town, how it is registered for tax,
/// and (for a bar) what it mostly sells. Result is the status the server answers with.
/// </summary>
public sealed class SetupViewModel : ViewModelBase
{
    private readonly SetupApiClient _api;
    private string _businessName = "";
    private string _businessType = BusinessTypes.Supermarket;
    private string _phone = "";
    private string _town = "";
    private string _taxStatus = TaxStatuses.NotSet;
    private string _barFocus = BarFocuses.Drinks;
    private bool _wantsOwnerApp = true;
    private bool _phoneSalesEnabled;

    public SetupViewModel(SetupApiClient api)
    {
        _api = api;
        // The lambda awaits FinishAsync, and FinishAsync catches its own exceptions, so none
        // escape through the command.
        FinishCommand = new RelayCommand(async _ => await FinishAsync());
    }

    /// <summary>The status after setup; null until the server took it.</summary>
    public SetupStatusDto? Result { get; private set; }

    /// <summary>Raised when setup went through.</summary>
    public event Action? Completed;

    public ICommand FinishCommand { get; }

    public IReadOnlyList<PickListItem> BusinessTypeChoices { get; } =
    [
        new PickListItem(BusinessTypes.Supermarket, "Supermarket or shop"),
        new PickListItem(BusinessTypes.BarRestaurant, "Bar or restaurant"),
        new PickListItem(BusinessTypes.Pharmacy, "Pharmacy"),
        new PickListItem(BusinessTypes.AutoShop, "Auto spares and workshop"),
    ];

    public IReadOnlyList<PickListItem> TaxStatusChoices { get; } =
        TaxStatuses.Choices.Select(c => new PickListItem(c.Value, c.Label)).ToList();

    public IReadOnlyList<PickListItem> BarFocusChoices { get; } =
        BarFocuses.Choices.Select(c => new PickListItem(c.Value, c.Label)).ToList();

    public string BusinessName { get => _businessName; set => SetField(ref _businessName, value ?? ""); }

    /// <summary>One of BusinessTypes (SelectedValuePath="Value" over BusinessTypeChoices).</summary>
    public string BusinessType
    {
        get => _businessType;
        // IsBar depends only on the business type, so it is announced only when SetField reports
        // that the type changed. A null from the binding falls back to Supermarket, so a type is
        // always set.
        set { if (SetField(ref _businessType, value ?? BusinessTypes.Supermarket)) OnPropertyChanged(nameof(IsBar)); }
    }

    public bool IsBar => _businessType == BusinessTypes.BarRestaurant;

    public string Phone { get => _phone; set => SetField(ref _phone, value ?? ""); }
    public string Town { get => _town; set => SetField(ref _town, value ?? ""); }
    /// <summary>
    /// NotSet is the stored default, and FinishAsync turns it into null in the request.
    /// </summary>
    public string TaxStatus { get => _taxStatus; set => SetField(ref _taxStatus, value ?? TaxStatuses.NotSet); }
    /// <summary>
    /// BarFocus keeps its value when the type moves away from bar; FinishAsync then leaves it out
    /// of the request.
    /// </summary>
    public string BarFocus { get => _barFocus; set => SetField(ref _barFocus, value ?? BarFocuses.Drinks); }

    /// <summary>The owner's phone app (asked of the vendor with setup).</summary>
    public bool WantsOwnerApp { get => _wantsOwnerApp; set => SetField(ref _wantsOwnerApp, value); }
    public bool PhoneSalesEnabled { get => _phoneSalesEnabled; set => SetField(ref _phoneSalesEnabled, value); }

    private async Task FinishAsync()
    {
        // A second click while the call is in flight returns at once, so setup is not sent twice.
        if (IsBusy) return;
        IsBusy = true;
        ShowStatus("Setting up...");
        try
        {
            // Example: owner app ticked, tax status NotSet, type Supermarket gives the tags
            // ["OwnerApp"], a null tax status and a null bar focus; the name, phone and town lose
            // their surrounding spaces.
            Result = await _api.CompleteSetupAsync(new CompleteSetupDto(
                _businessName.Trim(), _businessType, _phone.Trim(), _town.Trim(),
                _wantsOwnerApp ? ["OwnerApp"] : [],
                _taxStatus == TaxStatuses.NotSet ? null : _taxStatus,
                _phoneSalesEnabled,
                IsBar ? _barFocus : null));
            ShowStatus("Done.");
            // Result is already set when Completed fires, so handlers can read the server's
            // status.
            Completed?.Invoke();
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
