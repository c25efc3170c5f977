/*
 * Backs the licence screen and a referral card on the same screen, both fed by one licence API
 * client. Load, activate and check-now each fetch a licence status object from a different
 * endpoint and assign it to Status. The Status setter pushes a changed status into the shared
 * business profile and raises change events for every derived display property. Those three
 * actions share the IsBusy guard, so only one runs at a time. The referral members keep their own
 * state, rebuilt by ShowReferral. Referral errors go to ReferralMessage, not the screen's error
 * line.
 */
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// The Licence screen: plan, shops and tills allowed, the paid-until date, the
/// installation id, and the activation key. Typing a valid key and
/// clicking "Activate" licences the shop; "Check now" checks with the licence
/// server straight away.
/// </summary>
public sealed class LicenceViewModel : ViewModelBase
{
    private readonly LicenceApiClient _api;
    private readonly BusinessProfile _business;
    private LicenceStatusDto? _status;
    private string _keyInput = "";

    public LicenceViewModel(LicenceApiClient api, BusinessProfile business)
    {
        _api = api;
        _business = business;
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        ActivateCommand = new RelayCommand(async _ => await ActivateAsync());
        CheckNowCommand = new RelayCommand(async _ => await CheckNowAsync());
        IntroducedByCommand = new RelayCommand(async _ => await IntroducedByAsync());
        // Does nothing until a referral has loaded, so there is always a code to share.
        CopyCodeCommand = new RelayCommand(_ =>
        {
            if (_referral is null)
            {
                return;
            }
            try
            {
                // Clipboard calls can throw when another process holds the clipboard. The catch
                // then falls back to showing the code so it can be typed by hand.
                System.Windows.Clipboard.SetText(ShareText);
                ReferralMessage = "Copied: paste it into WhatsApp or an SMS.";
            }
            catch
            {
                ReferralMessage = "Could not copy. The code is " + _referral.Code + ".";
            }
        });
    }

    public ICommand RefreshCommand { get; }
    public ICommand ActivateCommand { get; }
    public ICommand CheckNowCommand { get; }

    public LicenceStatusDto? Status
    {
        get => _status;
        private set
        {
            // SetField reports no change when the new status equals the old one. The business
            // profile is then not re-applied and no events are raised.
            if (!SetField(ref _status, value))
            {
                return;
            }
            if (value is not null)
            {
                // A null status never reaches the business profile, so the last applied licence
                // stays in force.
                _business.ApplyLicence(value);
            }
            // Every property derived from Status must be in this list. Otherwise the screen keeps
            // showing the old value after a reload.
            foreach (var name in new[] { nameof(Headline), nameof(PlanText), nameof(LimitsText), nameof(EndText), nameof(KeyText), nameof(LastCheckText), nameof(InstallationText), nameof(PillText), nameof(ShowPill), nameof(PillIsWarning), nameof(PillIsExpired), nameof(IsReadOnly), nameof(MessageText), nameof(ActivateTitle) })
            {
                OnPropertyChanged(name);
            }
        }
    }

    public string KeyInput
    {
        get => _keyInput;
        set => SetField(ref _keyInput, value);
    }

    public bool IsReadOnly => Status?.IsReadOnly ?? false;

    /// <summary>
    /// Patterns are tried in order. An expired status wins over its Kind, and a trial wins over
    /// perpetual.
    /// </summary>
    public string Headline => Status switch
    {
        null => "Licence",
        { State: "Expired" } => "Licence expired: read-only",
        { State: "Trial" } s => $"Free trial, {s.DaysLeft} days left",
        { Kind: "Perpetual" } => "Licensed",
        _ => "Subscription active",
    };

    public string MessageText => Status?.Message ?? "";
    /// <summary>
    /// Without a customer name only the plan name shows. Otherwise it reads like "Basic plan,
    /// Corner Shop".
    /// </summary>
    public string PlanText => Status is not { } s ? "" : string.IsNullOrWhiteSpace(s.CustomerName) ? s.PlanName : $"{s.PlanName} plan, {s.CustomerName}";
    /// <summary>
    /// Example: with MaxShops 1 and MaxTills 3 this reads "1 shop (including the main shop), 3
    /// tills".
    /// </summary>
    public string LimitsText => Status is { } s ? $"{Plural(s.MaxShops, "shop")} (including the main shop), {Plural(s.MaxTills, "till")}" : "";

    /// <summary>Perpetual licences have no end date; others show the paid-until or valid-until date.</summary>
    public string EndText => Status switch
    {
        { Kind: "Perpetual", UpdatesUntil: { } until } => $"No end date. Updates included until {until:d MMM yyyy}.",
        { Kind: "Perpetual" } => "No end date.",
        { PaidUntil: { } paid } => $"Paid until {paid:d MMM yyyy}",
        { ValidUntil: { } until } => $"Until {until.ToLocalTime():d MMM yyyy}",
        _ => "",
    };

    /// <summary>
    /// Only the key hint from the status is shown, never a full key.
    /// </summary>
    public string KeyText => Status is { HasKey: true } s ? "Licence key ending " + s.KeyHint : "No licence key entered yet";

    public string ActivateTitle => Status is { HasKey: true } ? "Change licence key" : "Enter licence key";

    /// <summary>When Daltano was last asked about this installation.</summary>
    public string LastCheckText => Status switch
    {
        { LastCheckAt: { } lastCheckAt } s => string.IsNullOrEmpty(s.LastCheckError)
            ? $"Last checked {lastCheckAt.ToLocalTime():d MMM HH:mm}."
            : $"Last check {lastCheckAt.ToLocalTime():d MMM HH:mm}: {s.LastCheckError}",
        not null => "Not yet checked with Daltano.",
        _ => "",
    };

    /// <summary>The id this installation is known by.</summary>
    public string InstallationText => Status is { } s ? $"Installation ID: {s.InstallationId}" : "";

    /// <summary>The small branding-bar pill; only while it needs attention.</summary>
    public bool ShowPill => Status is { } s && (s.State != "Active" || s.DaysLeft is <= 7);

    /// <summary>Within a week of expiry and not yet expired: the pill turns a warning amber.</summary>
    public bool PillIsExpired => Status?.State == "Expired";
    /// <summary>
    /// A null DaysLeft fails the pattern, so a status without a day count never shows a warning.
    /// </summary>
    public bool PillIsWarning => !PillIsExpired && Status?.DaysLeft is <= 7;

    /// <summary>
    /// A trial with no day count shows "0 days left". A status that is neither expired nor a trial
    /// and has no DaysLeft gives an empty string.
    /// </summary>
    public string PillText => Status switch
    {
        { State: "Expired" } => "Licence expired: read-only",
        { State: "Trial" } s => "Trial: " + Plural(s.DaysLeft ?? 0, "day") + " left",
        { DaysLeft: { } days } => "Licence: " + Plural(days, "day") + " left",
        _ => "",
    };

    public async Task LoadAsync()
    {
        if (IsBusy)
        {
            return;
        }
        IsBusy = true;
        try
        {
            Status = await _api.GetAsync();
            // Clears any earlier error or message once the load succeeds.
            ShowStatus("");
        }
        catch (Exception ex)
        {
            ShowError("Could not load the licence. " + Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ActivateAsync()
    {
        if (IsBusy)
        {
            return;
        }
        // Checked before IsBusy is set, so an empty key shows its hint without contacting the
        // server.
        if (string.IsNullOrWhiteSpace(KeyInput))
        {
            ShowError("Type the licence key you received from Daltano, e.g. PKS-7KQ2-M9XD-4TVA-H3PE.");
            return;
        }
        IsBusy = true;
        ShowStatus("Activating with Daltano...");
        try
        {
            // The key is trimmed to drop spaces picked up when pasting. The input box is cleared
            // only after the server accepts the key, so a failed attempt can be corrected.
            Status = await _api.ActivateAsync(KeyInput.Trim());
            KeyInput = "";
            ShowStatus("Licence activated. Thank you.");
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

    private async Task CheckNowAsync()
    {
        if (IsBusy)
        {
            return;
        }
        IsBusy = true;
        ShowStatus("Checking with Daltano...");
        try
        {
            // The server can return a status even when the check itself failed. That failure
            // arrives in LastCheckError, not as an exception, and is shown as an error.
            Status = await _api.RefreshAsync();
            if (!string.IsNullOrEmpty(Status.LastCheckError))
            {
                ShowError(Status.LastCheckError!);
            }
            else
            {
                ShowStatus("Licence checked and up to date.");
            }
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
    /// Only exactly one is singular: 0 gives "0 days" and 1 gives "1 day".
    /// </summary>
    private static string Plural(int n, string word) => n == 1 ? "1 " + word : $"{n} {word}s";

    // On the Licence screen: the referral card and the "introduced by" row.
    // Everything else on the screen is the licence itself.
    #region Referrals and introductions

    private ReferralStatusDto? _referral;
    private string _referralMessage = "";
    private string _introducerCode = "";

    /// <summary>Type the code of the person or business that introduced you.</summary>
    public ICommand IntroducedByCommand { get; }

    /// <summary>Copies the code and a short line to give out: "Use my code ... to set up Daltano."</summary>
    public ICommand CopyCodeCommand { get; }

    public bool HasReferral => _referral is not null;
    public string ReferralCode => _referral?.Code ?? "";

    public string ReferralPointsText => _referral is { } r
        ? $"{r.Points} points  ·  introduced {r.Referred}"
        : "";

    /// <summary>The explanation printed under the card: what earns points, and how they are used.</summary>
    public string ReferralHowText => _referral is { } r
        ? $"Give your code to other businesses. You earn {r.TrialPoints} points when a business enters it in ZalveRex, "
          + $"and {r.PaidPoints} more when it pays for its licence; {r.JoinPoints} when someone starts the Daltano phone app with it. "
          + "Daltano contacts you about your rewards."
        : "";

    /// <summary>
    /// Entering an introducer is offered only once a referral has loaded and shows no introducer
    /// yet.
    /// </summary>
    public bool CanEnterIntroducer => _referral is { ReferredBy: null };

    /// <summary>Shown once someone has introduced this business.</summary>
    public string IntroducedByText => _referral?.ReferredBy is { } by ? "Introduced by " + by + "." : "";

    public string IntroducerCode
    {
        get => _introducerCode;
        set => SetField(ref _introducerCode, value ?? "");
    }

    /// <summary>A short line telling the user the code was added or copied.</summary>
    public string ReferralMessage
    {
        get => _referralMessage;
        private set => SetField(ref _referralMessage, value);
    }

    /// <summary>
    /// The code is placed inside a fixed sentence with a link, ready to paste into a message.
    /// </summary>
    private string ShareText => _referral is { } r
        ? "ZalveRex: point of sale and stock for your shop. Use my code " + r.Code + " when you set it up. https://till-software.example/pos"
        : "";

    /// <summary>
    /// Replaces the whole referral snapshot and raises every property derived from it. Any new
    /// referral-derived property belongs in this list.
    /// </summary>
    private void ShowReferral(ReferralStatusDto referral)
    {
        _referral = referral;
        foreach (var name in new[] { nameof(HasReferral), nameof(ReferralCode), nameof(ReferralPointsText), nameof(ReferralHowText), nameof(CanEnterIntroducer), nameof(IntroducedByText) })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>Loads the referral code and the points. Shown on the Licence screen.</summary>
    public async Task LoadReferralAsync()
    {
        try
        {
            // Not guarded by IsBusy, so it can run alongside a licence load.
            var referral = await _api.GetReferralAsync();
            ShowReferral(referral);
            ReferralMessage = "";
        }
        catch (Exception ex)
        {
            ReferralMessage = "Your referral code needs internet on this computer. " + Describe(ex);
        }
    }

    private async Task IntroducedByAsync()
    {
        // Checked locally, so an empty code never reaches the server.
        if (string.IsNullOrWhiteSpace(IntroducerCode))
        {
            ReferralMessage = "Type the code of the person or business that introduced you to Daltano.";
            return;
        }
        try
        {
            var referral = await _api.IntroducedByAsync(IntroducerCode.Trim());
            ShowReferral(referral);
            // The typed code is cleared only after the server accepts it. The returned referral
            // then has ReferredBy set, which hides the entry row through CanEnterIntroducer.
            IntroducerCode = "";
            ReferralMessage = "Thank you. They get their points.";
        }
        catch (Exception ex)
        {
            ReferralMessage = Describe(ex);
        }
    }
    #endregion
}
