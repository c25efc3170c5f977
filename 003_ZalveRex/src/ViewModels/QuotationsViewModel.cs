using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Documents;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// Quotations issued, and the one place they come back into the till from.
/// </summary>
/// <remarks>
/// Loading one into the till hands the whole quotation on; no totals are worked out here.
/// </remarks>
public sealed class QuotationsViewModel : ViewModelBase
{
    private readonly QuotationsApiClient _quotationsApi;

    private readonly IDialogService _dialogs;

    private readonly BusinessProfile _business;

    private QuotationSummaryDto? _selected;

    private string _searchText = "";

    public QuotationsViewModel(QuotationsApiClient quotationsApi, IDialogService dialogs, BusinessProfile business)
    {
        _quotationsApi = quotationsApi;
        _dialogs = dialogs;
        _business = business;


        // The commands call async lambdas; errors from the load are caught and shown inside
        // LoadAsync, so none reach the command.
        SearchCommand = new RelayCommand(async _ => await LoadAsync());
        PreviewCommand = new RelayCommand(async _ => await PreviewAsync());
        LoadIntoTillCommand = new RelayCommand(async _ => await LoadIntoTillAsync());
    }

    public ObservableCollection<QuotationSummaryDto> Quotations { get; } = [];

    /// <summary>Raised with the full quotation when it is to be loaded into the till.
    /// </summary>
    public event Func<QuotationDto, Task>? LoadIntoTillRequested;

    public ICommand SearchCommand { get; }

    public ICommand PreviewCommand { get; }

    public ICommand LoadIntoTillCommand { get; }

    public string SearchText
    {
        get => _searchText;
        set => SetField(ref _searchText, value);
    }

    public QuotationSummaryDto? Selected
    {
        get => _selected;
        set => SetField(ref _selected, value);
    }


    public async Task LoadAsync()
    {
        // A second search while one is running is dropped, not queued, so two loads never fill the
        // list at once.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;

        try
        {
            var loaded = await _quotationsApi.GetAsync(SearchText);

            // The list is cleared only after the fetch succeeds, so a failed search leaves the
            // earlier results on the screen.
            Quotations.Clear();

            foreach (var quotation in loaded)
            {
                Quotations.Add(quotation);
            }

            // The "none yet" hint shows for any empty result, including a search that matched
            // nothing.
            ShowStatus(loaded.Count == 0
                ? "No quotations yet. Use Print Quote on the Sales screen."
                : $"{loaded.Count} quotations.");
        }
        catch (Exception ex)
        {
            ShowError("Could not load quotations. " + Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task PreviewAsync()
    {
        var quotation = await LoadSelectedAsync();

        if (quotation is null)
        {
            return;
        }

        // Same renderer as the Sales screen: one quotation, one layout.
        _dialogs.PreviewDocument(
            QuotationDocument.Create(_business, quotation, null),
            $"Quotation #{quotation.Number}",
            $"Quotation-{quotation.Number}.pdf");
    }

    private async Task LoadIntoTillAsync()
    {
        var quotation = await LoadSelectedAsync();

        if (quotation is null)
        {
            return;
        }

        // With no subscriber, the fetched quotation is dropped and nothing reaches the till.
        if (LoadIntoTillRequested is not null)
        {
            await LoadIntoTillRequested.Invoke(quotation);
        }
    }

    /// <summary>The list API does not carry lines, so the full document is fetched before it is
    /// printed or loaded.</summary>
    private async Task<QuotationDto?> LoadSelectedAsync()
    {
        // Preview and load both come through here, so either one with nothing selected shows the
        // same message and stops.
        if (Selected is null)
        {
            ShowError("Select a quotation first.");

            return null;
        }

        try
        {
            // A failed fetch shows the error and returns null, so the callers stop without
            // raising.
            return await _quotationsApi.GetByIdAsync(Selected.Id);
        }
        catch (Exception ex)
        {
            ShowError(Describe(ex));

            return null;
        }
    }
}
