/*
 * Drives the update card from UpdateNotices and an UpdateDownloader it owns. Start checks once at
 * once and then hourly on a DispatcherTimer. Each offer found is stored, tells the downloader
 * which package kind to use and to check whether that version is already downloaded, and
 * re-announces the card's properties. Download progress reaches the view through the downloader's
 * Changed event. Install shuts the application down only when the downloader reports no failure.
 * Later records the dismissal with UpdateNotices and hides the card.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZalveRex.Commands;
using ZalveRex.Services;
using ZalveRex.Views;

namespace ZalveRex.ViewModels;

/// <summary>
/// The main window's update card, for administrators: checks for a new version every hour,
/// offers its notes, downloads it in the background and starts the installer.
/// </summary>
public sealed class UpdateBannerViewModel : ViewModelBase
{
    private readonly string _businessType;
    private readonly UpdateDownloader _downloader = new();
    private DispatcherTimer? _timer;
    private UpdateOffer? _offer;

    public UpdateBannerViewModel(string businessType)
    {
        _businessType = businessType;
        // Each downloader change refreshes the text and both buttons through RaiseDownload.
        _downloader.Changed += RaiseDownload;
        DownloadCommand = new RelayCommand(async _ => await DownloadAsync());
        InstallCommand = new RelayCommand(_ => Install());
        LaterCommand = new RelayCommand(_ => Later());
        WhatsNewCommand = new RelayCommand(_ => ShowNotes(_offer?.Versions ?? []));
    }

    public ICommand DownloadCommand { get; }
    public ICommand InstallCommand { get; }
    public ICommand LaterCommand { get; }
    public ICommand WhatsNewCommand { get; }

    /// <summary>There is a new version to offer.</summary>
    public bool IsVisible => _offer is not null;
    public string Title => _offer is { } o ? $"ZalveRex {o.Version} is out" : "";
    /// <summary>
    /// Only the first five changes are shown, each on its own line after a bullet.
    /// </summary>
    public string ChangesText => _offer is { } o ? string.Join(Environment.NewLine, o.Changes.Take(5).Select(c => "• " + c)) : "";
    public bool IsImportant => _offer?.Important == true;

    /// <summary>
    /// Downloading is offered only with an offer, and only when idle or after a failure; while
    /// downloading, waiting or ready it is off.
    /// </summary>
    public bool CanDownload => _offer is not null && _downloader.State is UpdateDownloadState.Idle or UpdateDownloadState.Failed;
    public bool CanInstall => _downloader.State == UpdateDownloadState.Ready;

    /// <summary>Where the download stands, in words.</summary>
    public string DownloadText => _downloader.State switch
    {
        UpdateDownloadState.Downloading => $"Downloading {_downloader.What}: {UpdateDownloader.Mb(_downloader.Received)} of {UpdateDownloader.Mb(_downloader.Total)}",
        UpdateDownloadState.Waiting => "Downloaded. It goes in when no bill is open.",
        UpdateDownloadState.Ready => "Downloaded. Install now (ZalveRex restarts).",
        UpdateDownloadState.Failed => _downloader.Message ?? "The download failed. Try again.",
        _ => "",
    };

    /// <summary>Checks now and then every hour, while the main window is open.</summary>
    public void Start()
    {
        // The first check is not awaited, so Start returns at once.
        _ = CheckAsync(false);
        _timer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        // DispatcherTimer raises Tick on the dispatcher it was created on, so the notifications
        // from CheckAsync are raised there.
        _timer.Tick += async (_, _) => await CheckAsync(false);
        _timer.Start();
    }

    public void Stop()
    {
        _timer?.Stop();
        // Stop also cancels a download in progress.
        _downloader.Cancel();
    }

    /// <summary>About's "Check for updates": asks again, a "Maybe later" included.</summary>
    public Task CheckFromAboutAsync() => CheckAsync(true);

    /// <summary>About's "What's new": the notes of the versions up to this one.</summary>
    public async Task ShowThisVersionFromAboutAsync()
    {
        var notes = await UpdateNotices.InThisVersionAsync(_businessType, null, 3);
        ShowNotes(notes);
    }

    private async Task CheckAsync(bool ignoreLater)
    {
        var offer = await UpdateNotices.CheckAsync(_businessType, default, ignoreLater);
        // No offer leaves any card already shown as it is.
        if (offer is null) return;
        _offer = offer;
        // The package kind is set before the downloaded check, so the state that RaiseDownload
        // reads below matches this offer.
        _downloader.Choose(offer.NeedsFull);
        _downloader.IsDownloaded(offer.Version);
        OnPropertyChanged(nameof(IsVisible));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(ChangesText));
        OnPropertyChanged(nameof(IsImportant));
        RaiseDownload();
    }

    private async Task DownloadAsync()
    {
        // Without an offer there is no version to fetch.
        if (_offer is not { } offer) return;
        await _downloader.DownloadAsync(offer.Version);
    }

    private void Install()
    {
        var failure = _downloader.Install();
        if (failure is not null) { ShowError(failure); return; }
        // Shutdown follows only a null failure; with no running Application nothing is shut down.
        Application.Current?.Shutdown();
    }

    private void Later()
    {
        if (_offer is { } offer) UpdateNotices.Later(offer.Version);
        // Clearing the offer hides the card, and only IsVisible is announced.
        _offer = null;
        OnPropertyChanged(nameof(IsVisible));
    }

    /// <summary>
    /// Opens a modal window owned by the main window.
    /// </summary>
    private static void ShowNotes(IReadOnlyList<WhatsNewVersion> notes) =>
        new WhatsNewWindow(notes, false) { Owner = Application.Current?.MainWindow }.ShowDialog();

    /// <summary>
    /// DownloadText, CanDownload and CanInstall all depend on the downloader's state, so they are
    /// announced together.
    /// </summary>
    private void RaiseDownload()
    {
        OnPropertyChanged(nameof(DownloadText));
        OnPropertyChanged(nameof(CanDownload));
        OnPropertyChanged(nameof(CanInstall));
    }
}
