/*
 * Keeps the floor reports for the chosen status, the selected report's photo and answer note, and
 * a 30-day loss summary, all loaded through FloorApiClient. Changing the filter reloads the list;
 * selecting a report clears the photo and fetches the new one in the background; approving or
 * rejecting sends the note and then reloads. IsBusy lets only one load or answer run at a time, so
 * AnswerAsync clears it before calling LoadAsync.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// Floor reports sent from the shop-floor phones (damaged, expired, missing, found, counts, a
/// missing tag or an empty shelf): a manager approves one (stock moves) or rejects it, and the
/// losses of the last month are summed up.
/// </summary>
public sealed class FloorReportsViewModel : ViewModelBase
{
    private readonly FloorApiClient _api;
    private FilterOption _statusFilter;
    private FloorReportDto? _selectedReport;
    private BitmapImage? _photo;
    private string _answerNote = "";
    private LossesDto? _losses;

    public FloorReportsViewModel(FloorApiClient api)
    {
        _api = api;
        // The list starts on the first option, the open reports.
        _statusFilter = StatusOptions[0];
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        ApproveCommand = new RelayCommand(async _ => await AnswerAsync(true));
        RejectCommand = new RelayCommand(async _ => await AnswerAsync(false));
    }

    /// <summary>
    /// The "All" option has a null value, which is passed as the status when loading.
    /// </summary>
    public IReadOnlyList<FilterOption> StatusOptions { get; } =
    [
        new FilterOption("Open", "Waiting for an answer"),
        new FilterOption("Done", "Approved"),
        new FilterOption("Rejected", "Rejected"),
        new FilterOption(null, "All"),
    ];

    public ObservableCollection<FloorReportDto> Reports { get; } = [];

    public ICommand RefreshCommand { get; }
    public ICommand ApproveCommand { get; }
    public ICommand RejectCommand { get; }

    public FilterOption StatusFilter
    {
        get => _statusFilter;
        // A null choice falls back to the first option; a reload starts only when the value
        // actually changed, and it is not awaited.
        set { if (SetField(ref _statusFilter, value ?? StatusOptions[0])) _ = LoadAsync(); }
    }

    public FloorReportDto? SelectedReport
    {
        get => _selectedReport;
        set
        {
            // Reselecting the same report leaves its photo and state as they are.
            if (!SetField(ref _selectedReport, value)) return;
            OnPropertyChanged(nameof(CanAnswer));
            // Cleared first so the previous report's photo is not shown while the new one loads or
            // when there is none.
            Photo = null;
            if (value is { HasPhoto: true }) _ = LoadPhotoAsync(value.Id);
        }
    }

    public bool CanAnswer => _selectedReport is { IsOpen: true };

    public BitmapImage? Photo { get => _photo; private set => SetField(ref _photo, value); }

    public string AnswerNote { get => _answerNote; set => SetField(ref _answerNote, value ?? ""); }

    /// <summary>What went missing, damaged or expired in the last 30 days, and what was found.</summary>
    public string LossesText => _losses is { } l
        ? $"Last 30 days: K {l.Lost:N2} lost, K {l.Found:N2} found."
        : "";

    public async Task LoadAsync()
    {
        // A filter change made during a load does not start a second load.
        if (IsBusy) return;
        IsBusy = true;
        ShowStatus("Loading floor reports...");
        try
        {
            var reports = await _api.GetReportsAsync(_statusFilter.Value, null, 30);
            Reports.Clear();
            foreach (var report in reports) Reports.Add(report);
            // The losses have their own try, so if they fail, only the summary goes blank and the
            // loaded list stays.
            try
            {
                var now = DateTimeOffset.Now;
                // The summary covers the 30 days ending now.
                _losses = await _api.GetLossesAsync(now.AddDays(-30), now);
            }
            catch (Exception) { _losses = null; }
            OnPropertyChanged(nameof(LossesText));
            // Produces "1 report." for a single report and, e.g., "3 reports." otherwise.
            ShowStatus(reports.Count == 1 ? "1 report." : $"{reports.Count} reports.");
        }
        catch (Exception ex)
        {
            ShowError("Could not load the floor reports. " + Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadPhotoAsync(Guid id)
    {
        try
        {
            var bytes = await _api.GetPhotoAsync(id);
            // The photo is applied only if the same report is still selected, so a slow download
            // for an earlier selection cannot replace the current one.
            if (bytes is not null && _selectedReport?.Id == id) Photo = ImageTools.ToBitmap(bytes);
        }
        catch (Exception) { /* no photo to show */ }
    }

    private async Task AnswerAsync(bool approve)
    {
        // Only an open selected report can be answered, and not while another load or answer is
        // running.
        if (IsBusy || _selectedReport is not { IsOpen: true } report) return;
        IsBusy = true;
        try
        {
            // A blank note is sent as null; otherwise it is trimmed, e.g. "  torn box " is sent as
            // "torn box".
            var note = string.IsNullOrWhiteSpace(_answerNote) ? null : _answerNote.Trim();
            var answered = approve
                ? await _api.ApproveAsync(report.Id, note, null)
                : await _api.RejectAsync(report.Id, note);
            AnswerNote = "";
            // Cleared before the reload, because LoadAsync returns at once while IsBusy is set.
            IsBusy = false;
            await LoadAsync();
            // Set after the reload so it replaces LoadAsync's report count, e.g. "Bread: done. The
            // stock was moved." when an approval moves stock.
            ShowStatus($"{answered.ProductName}: {answered.Status.ToLowerInvariant()}."
                + (approve && answered.ChangesStock ? " The stock was moved." : ""));
        }
        catch (Exception ex)
        {
            // A failed answer leaves the note in place so it can be sent again.
            ShowError(Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }
}
