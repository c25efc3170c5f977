/*
 * Edits the mobile money gateway settings. LoadAsync fetches the stored settings, and SaveCommand
 * sends the edited values. Both pass the server's reply to Show, which refills the form, clears
 * the key box and rebuilds KeyText. Changing Provider also raises notifications for the flags and
 * help text that depend on it. Failures from either call are caught and reported through
 * ShowError.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// Online services → Mobile money: turned on, who takes the payment, the gateway's email and key,
/// and whether that key is the test or the live one.
/// </summary>
public sealed class MobileMoneySettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Provider holds one of these keys, and the Is* flags compare against them.
    /// </summary>
    public const string Practice = "Practice";
    public const string Lenco = "Lenco";
    public const string Flutterwave = "Flutterwave";

    /// <summary>
    /// Key is the stored provider value; the second string is the label shown for it.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> Providers { get; } =
    [
        new(Practice, "Practice (no account, no real money)"),
        new(Lenco, "Lenco (Lenco by BroadPay)"),
        new(Flutterwave, "Flutterwave"),
    ];

    private readonly MobileMoneyApiClient _api;

    public MobileMoneySettingsViewModel(MobileMoneyApiClient api)
    {
        _api = api;
        // The async lambda lets the command start SaveAsync, whose errors are caught inside it.
        SaveCommand = new RelayCommand(async _ => await SaveAsync());
    }

    private bool _enabled;
    public bool Enabled { get => _enabled; set => SetField(ref _enabled, value); }

    private string _provider = Practice;
    public string Provider
    {
        get => _provider;
        set
        {
            // A null value falls back to Practice. When SetField returns false, the dependent
            // notifications are skipped.
            if (!SetField(ref _provider, value ?? Practice)) return;
            OnPropertyChanged(nameof(NeedsKey));
            OnPropertyChanged(nameof(IsLenco));
            OnPropertyChanged(nameof(IsFlutterwave));
            OnPropertyChanged(nameof(IsPractice));
            OnPropertyChanged(nameof(ProviderHelp));
        }
    }

    public bool IsPractice => Provider == Practice;
    public bool IsLenco => Provider == Lenco;
    public bool IsFlutterwave => Provider == Flutterwave;
    /// <summary>
    /// Practice needs no key; Lenco and Flutterwave do.
    /// </summary>
    public bool NeedsKey => !IsPractice;

    /// <summary>
    /// Any provider other than Practice or Lenco gets the Flutterwave help.
    /// </summary>
    public string ProviderHelp => Provider switch
    {
        Practice => "Try it at the till with no account: 0971111111 pays after a few seconds, "
                    + "0972222222 is a wrong PIN, 0975555555 has not enough money, 0977777777 never "
                    + "answers. Any other number pays. Nothing real happens.",
        Lenco => "Lenco dashboard → API keys: the secret key. Tick \"Lenco's sandbox\" while "
                    + "testing with Lenco's test numbers.",
        _ => "Flutterwave dashboard → Settings → API keys: the Secret key (FLWSECK_TEST-... while "
                    + "testing, FLWSECK-... live).",
    };

    /// <summary>
    /// Test mode is on until loaded or changed.
    /// </summary>
    private bool _testMode = true;
    public bool TestMode { get => _testMode; set => SetField(ref _testMode, value); }

    private string _email = "";
    public string Email { get => _email; set => SetField(ref _email, value ?? ""); }

    private string _secretKey = "";
    public string SecretKey { get => _secretKey; set => SetField(ref _secretKey, value ?? ""); }

    private string _keyText = "";
    /// <summary>
    /// Only Show sets it, from the server's reply.
    /// </summary>
    public string KeyText { get => _keyText; private set => SetField(ref _keyText, value); }

    public ICommand SaveCommand { get; }

    public async Task LoadAsync()
    {
        try
        {
            Show(await _api.GetSettingsAsync());
            // Clears any earlier status or error after a successful load.
            ShowStatus("");
        }
        catch (Exception ex)
        {
            ShowError("Could not load mobile money settings. " + Describe(ex));
        }
    }

    private void Show(MobileMoneySettingsDto s)
    {
        Enabled = s.Enabled;
        Provider = s.Provider;
        Email = s.Email ?? "";
        TestMode = s.TestMode;
        SecretKey = ""; // the key is never sent back, only a hint of it
        // Built from the DTO's own flags, not this form's. For example, a Practice setup gives
        // "Practice: no key needed.". A stored test key with hint X gives "Key ending X: TEST...",
        // and no stored key gives "No key yet.".
        KeyText = s.IsPractice ? "Practice: no key needed."
            : s.HasKey
                ? $"Key ending {s.KeyHint}" + (s.IsTestMode
                    ? ": TEST. No real money moves; switch to live when you're ready."
                    : ": LIVE. Customers really pay.")
                : "No key yet.";
    }

    private async Task SaveAsync()
    {
        try
        {
            // Email and key are trimmed before sending. The reply is then shown, so the form
            // reflects what was saved rather than what was typed.
            var saved = await _api.SaveSettingsAsync(Provider, Enabled, Email.Trim(), SecretKey.Trim(), TestMode);
            Show(saved);
            // The message depends on the saved reply: disabled first, then Practice, then a real
            // provider.
            ShowStatus(!saved.Enabled
                    ? "Saved. Mobile money requests are off; cashiers type the transaction ID as before."
                : saved.IsPractice
                    ? "Saved. Practice is on: at the till, Mobile money → 0971111111 → Ask. No real money."
                    : "Saved. At the till: Mobile money → the customer's number → Ask on the customer's phone.");
        }
        catch (Exception ex) { ShowError("Not saved. " + Describe(ex)); }
    }
}
