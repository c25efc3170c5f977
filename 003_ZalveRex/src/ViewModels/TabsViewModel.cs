/*
 * Drives a tabs screen: it lists open tabs and tabs closed within the last 12 hours, loads the
 * chosen tab with its lines, and runs tab actions through BarApiClient, asking the user through
 * IDialogService. Selecting a tab calls LoadTabAsync, which passes the server's tab to Show; Show
 * fills Lines and starts loading regular-customer and DJ-tip details for that tab. Most actions
 * that change a tab go through RunAsync, which shows the returned tab, and then LoadAsync
 * refreshes the lists. Paying and adding items are not done here: Choose stores a TabsChoice and
 * raises RequestClose so the owning screen can act on it.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// The open tabs: list them, open a new one, and settle some or all of
/// one. In pick mode the screen can be asked to close with a choice to act on.
/// </summary>
public sealed class TabsViewModel : ViewModelBase
{
    private readonly BarApiClient _api;
    private readonly IDialogService _dialogs;
    private readonly string _businessName;
    private TabSummaryDto? _selectedTab;
    private TabSummaryDto? _selectedClosed;
    private TabDto? _tab;
    private TabLineItem? _selectedLine;

    /// <summary>
    /// pickMode only changes wording and what happens after a tab is opened or reopened. In pick
    /// mode that tab is handed back through Choose instead of being selected in the list.
    /// AddItemsCommand passes an empty line list, so the choice carries the tab alone.
    /// </summary>
    public TabsViewModel(BarApiClient api, IDialogService dialogs, bool isAdmin, string businessName, bool pickMode)
    {
        _api = api;
        _dialogs = dialogs;
        _businessName = businessName;
        IsAdmin = isAdmin;
        PickMode = pickMode;

        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        NewTabCommand = new RelayCommand(async _ => await NewTabAsync());
        AddItemsCommand = new RelayCommand(_ => Choose(TabsAction.AddItems, []));
        PayAllCommand = new RelayCommand(_ => Pay(all: true));
        PaySelectedCommand = new RelayCommand(_ => Pay(all: false));
        SplitLineCommand = new RelayCommand(async _ => await SplitLineAsync());
        VoidLineCommand = new RelayCommand(async _ => await VoidLineAsync());
        MoveCommand = new RelayCommand(async _ => await MoveAsync());
        RenameCommand = new RelayCommand(async _ => await RenameAsync());
        PrintBillCommand = new RelayCommand(_ => PrintBill());
        CloseTabCommand = new RelayCommand(async _ => await CloseTabAsync());
        ReopenCommand = new RelayCommand(async _ => await ReopenAsync());
        LeftUnpaidCommand = new RelayCommand(async _ => await LeftUnpaidAsync());
        // Closing here does not set Choice, so the owner can tell a manual close from a choice.
        CloseCommand = new RelayCommand(_ => RequestClose?.Invoke());
    }

    /// <summary>
    /// Choose sets Choice before raising this event, so handlers can read Choice straight away.
    /// </summary>
    public event Action? RequestClose;

    public bool IsAdmin { get; }
    public bool PickMode { get; }
    public bool ManageMode => !PickMode;
    public string Heading => PickMode ? "Send this order to which tab?" : "Open tabs";
    public string AddItemsText => PickMode ? "Send order to this tab" : "Add items";

    public ObservableCollection<TabSummaryDto> Tabs { get; } = [];

    /// <summary>
    /// Tabs closed in the last 12 hours, for the Closed tab, so unpaid
    /// items can still be marked left without paying.
    /// </summary>
    public ObservableCollection<TabSummaryDto> ClosedTabs { get; } = [];

    public ObservableCollection<TabLineItem> Lines { get; } = [];

    public bool HasClosedTabs => ClosedTabs.Count > 0;
    public ICommand ReopenCommand { get; }
    public ICommand LeftUnpaidCommand { get; }

    /// <summary>Choosing one from the Closed list (not still open).</summary>
    public TabSummaryDto? SelectedClosed
    {
        get => _selectedClosed;
        set
        {
            // An unchanged value or a null returns at once, so clearing the closed selection never
            // clears the tab being shown.
            if (!SetField(ref _selectedClosed, value) || value is null) return;
            // The backing field is set directly rather than through SelectedTab. The SelectedTab
            // setter would start LoadTabAsync(null), which could race with the load below and
            // blank the tab.
            _selectedTab = null;
            OnPropertyChanged(nameof(SelectedTab));
            _ = LoadTabAsync(value.Id);
        }
    }

    /// <summary>The selected tab is closed, so it can be reopened.</summary>
    public bool IsClosedTab => Tab?.Status == "Closed";

    /// <summary>The tab being worked on is open (not in the Closed list).</summary>
    public bool IsOpenTab => Tab is not null && !IsClosedTab;

    public ICommand RefreshCommand { get; }
    public ICommand NewTabCommand { get; }
    public ICommand AddItemsCommand { get; }
    public ICommand PayAllCommand { get; }
    public ICommand PaySelectedCommand { get; }
    public ICommand SplitLineCommand { get; }
    public ICommand VoidLineCommand { get; }
    public ICommand MoveCommand { get; }
    public ICommand RenameCommand { get; }
    public ICommand PrintBillCommand { get; }
    public ICommand CloseTabCommand { get; }
    public ICommand CloseCommand { get; }

    public TabSummaryDto? SelectedTab
    {
        get => _selectedTab;
        set
        {
            // Setting null still reaches LoadTabAsync(null), which clears Tab and Lines; only a
            // non-null pick clears the Closed list selection.
            if (!SetField(ref _selectedTab, value)) return;
            if (value is not null)
            {
                _selectedClosed = null;
                OnPropertyChanged(nameof(SelectedClosed));
            }
            _ = LoadTabAsync(value?.Id);
        }
    }

    public TabDto? Tab
    {
        get => _tab;
        private set
        {
            // The dependent notifications are raised even when SetField reports no change, so the
            // headings always follow the latest tab.
            SetField(ref _tab, value);
            OnPropertyChanged(nameof(HasTab));
            OnPropertyChanged(nameof(IsClosedTab));
            OnPropertyChanged(nameof(IsOpenTab));
            OnPropertyChanged(nameof(TabHeading));
            OnPropertyChanged(nameof(TabTotalText));
            OnPropertyChanged(nameof(RoomText));
            OnPropertyChanged(nameof(HasRoomText));
        }
    }

    /// <summary>The room the tab is for.</summary>
    public string RoomText => Tab?.RoomText ?? "";
    public bool HasRoomText => !string.IsNullOrEmpty(Tab?.RoomText);

    public bool HasTab => Tab is not null;
    public string TabHeading => Tab is null ? "Choose a tab" : $"{Tab.Title}   (tab {Tab.Number})";

    /// <summary>
    /// With Total 150 and PaidTotal 50 this gives "To pay: K 150.00   Paid: K 50.00"; with
    /// PaidTotal 0 the paid part is left off.
    /// </summary>
    public string TabTotalText => Tab is null ? ""
        : $"To pay: K {Tab.Total:N2}" + (Tab.PaidTotal > 0 ? $"   Paid: K {Tab.PaidTotal:N2}" : "");

    public TabLineItem? SelectedLine
    {
        get => _selectedLine;
        set => SetField(ref _selectedLine, value);
    }

    /// <summary>The choice made when <see cref="RequestClose"/> fires, or null if closed by hand.</summary>
    public TabsChoice? Choice { get; private set; }

    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // The id is read before the list is cleared so the same tab can be selected again
            // after the refresh. If a Closed list tab was showing, this is null and the first open
            // tab is picked instead.
            var selectedId = SelectedTab?.Id;
            var tabs = await _api.GetOpenTabsAsync();
            Tabs.Clear();
            foreach (var tab in tabs) Tabs.Add(tab);
            ClosedTabs.Clear();
            // A failure loading closed tabs is swallowed. The Closed list then stays empty while
            // the open tabs still load.
            try
            {
                var closed = await _api.GetClosedTabsAsync();
                foreach (var tab in closed.Where(t => t.ClosedAt is { } a
                    && DateTimeOffset.Now - a < TimeSpan.FromHours(12)))
                    ClosedTabs.Add(tab);
            }
            catch { }
            OnPropertyChanged(nameof(HasClosedTabs));
            SelectedTab = Tabs.FirstOrDefault(t => t.Id == selectedId) ?? Tabs.FirstOrDefault();
            // If SelectedTab was already null, assigning null again does not run its setter's
            // load, so the old Tab would remain; this clears it explicitly.
            if (SelectedTab is null) Tab = null;
            // Example: three tabs with totals 100, 250.5 and 49.5 give "3 open tabs, K 400.00 to
            // collect."
            ShowStatus(Tabs.Count == 0
                ? "No open tabs. Press New tab to open one."
                : $"{Tabs.Count} open tabs, K {Tabs.Sum(t => t.Total):N2} to collect.");
        }
        catch (Exception ex) { ShowError("Could not load the tabs. " + Describe(ex)); }
        finally { IsBusy = false; }
    }

    private async Task LoadTabAsync(Guid? id)
    {
        // Lines are cleared before the fetch. If the fetch fails, the error is shown and Tab keeps
        // its previous value.
        Lines.Clear();
        if (id is null) { Tab = null; return; }
        try
        {
            Show(await _api.GetTabAsync(id.Value));
        }
        catch (Exception ex) { ShowError("Could not load the tab. " + Describe(ex)); }
    }

    /// <summary>
    /// Each server line is wrapped in a TabLineItem so it can carry its own tick for paying
    /// selected items.
    /// </summary>
    private void Show(TabDto tab)
    {
        Tab = tab;
        Lines.Clear();
        foreach (var line in tab.Lines) Lines.Add(new TabLineItem(line));
        // Both loads are started without awaiting. Each reads Tab when it starts, so both follow
        // the tab just assigned.
        _ = LoadRegularAsync();
        _ = LoadTabDjAsync();
    }

    private async Task NewTabAsync()
    {
        try
        {
            var tables = (await _api.GetTablesAsync()).Where(t => t.IsActive).ToList();
            // Guid.Empty marks this extra first row as "no table"; hasTable below tests for it.
            var none = new BarTableDto(Guid.Empty, "No table (a name only)", null, 0, true);
            var pick = _dialogs.PickFromList("New tab: choose the table",
                tables.Prepend(none).ToList(), t => t.DisplayText);
            if (pick is null) return;

            var hasTable = pick.Id != Guid.Empty;
            // The fourth argument is true exactly when no table was chosen, the case where the
            // name is the tab's only label.
            var name = _dialogs.AskText("New tab",
                hasTable
                    ? "Name for the tab at " + pick.Name + " (optional), e.g. John:"
                    : "Name for the tab, e.g. John or Football group:",
                null, !hasTable, okText: "Open tab");
            if (name is null) return;
            name = name.Trim();

            // Only a non-empty name is checked for duplicates. A table-only tab with no name
            // always opens a new tab.
            if (name.Length > 0)
            {
                // The match ignores case, so "john" finds an open tab named "John". Saying no to
                // reusing it cancels, and no new tab is opened.
                var same = Tabs.FirstOrDefault(t =>
                    string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                if (same is not null)
                {
                    if (!_dialogs.Confirm(
                        $"{same.Title} is already open (tab {same.Number}). Use that tab?",
                        "Already open")) return;
                    await LoadAsync();
                    SelectedTab = Tabs.FirstOrDefault(t => t.Id == same.Id);
                    if (PickMode && SelectedTab is not null)
                        Choose(TabsAction.AddItems, [], await _api.GetTabAsync(same.Id));
                    return;
                }

                var closed = ClosedTabs.FirstOrDefault(t =>
                    string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                // Declining this dialog falls through and opens a new tab with the same name.
                if (closed is not null
                    && _dialogs.Confirm(
                        $"{closed.Title} had a tab tonight (tab {closed.Number}, {closed.ClosedText.ToLowerInvariant()}). " +
                        "Open it again? (No opens a new tab.)",
                        "Open again?"))
                {
                    await ReopenAsync(closed.Id);
                    return;
                }
            }

            // No table is sent as a null table id, and an empty name as a null name.
            var tab = await _api.OpenTabAsync(new OpenTabDto(
                hasTable ? pick.Id : null, name.Length == 0 ? null : name, null));
            if (PickMode)
            {
                Choose(TabsAction.AddItems, [], tab);
                return;
            }
            await LoadAsync();
            SelectedTab = Tabs.FirstOrDefault(t => t.Id == tab.Id);
            ShowStatus("Tab opened: " + tab.Title + ".");
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private void Pay(bool all)
    {
        if (Tab is null) { ShowError("Choose a tab."); return; }
        // Pay all takes every open line and ignores ticks; Pay selected takes only the ticked open
        // lines.
        var lines = Lines.Where(l => l.Line.IsOpen && (all || l.IsChecked)).Select(l => l.Line).ToList();
        // This branch hands back an empty line list, so a tab whose items are all settled can
        // still be paid for its room charge through Pay all.
        if (lines.Count == 0 && all && Tab.RoomChargeDue is > 0)
        {
            // No open items left, but a room charge is still due.
            Choose(TabsAction.Pay, lines);
            return;
        }
        if (lines.Count == 0)
        {
            ShowError(all ? "Nothing left to pay on this tab." : "Tick the items this customer is paying for.");
            return;
        }
        Choose(TabsAction.Pay, lines);
    }

    /// <summary>Hand the choice back and ask the screen to close. A specific tab may be
    /// given (e.g. the one chosen from the Closed list) rather than the one showing.</summary>
    private void Choose(TabsAction action, IReadOnlyList<TabLineDto> lines, TabDto? tab = null)
    {
        // Falls back to the tab on screen when no tab is passed, as for AddItemsCommand and Pay.
        tab ??= Tab;
        if (tab is null) { ShowError("Choose a tab, or open a new one."); return; }
        Choice = new TabsChoice(action, tab, lines);
        RequestClose?.Invoke();
    }

    private async Task SplitLineAsync()
    {
        // The pattern needs a selected line whose IsOpen is true. A paid or voided line, or no
        // selection, gets the error message.
        if (Tab is null || SelectedLine is not { Line.IsOpen: true } line)
        { ShowError("Select an unpaid item to split."); return; }
        // A quantity of 1 or less cannot be divided. Decimals are allowed, so for example 1.5 can
        // be asked of 3 x an item.
        if (line.Line.Quantity <= 1) { ShowError("Only items with more than one can be split."); return; }

        var quantity = _dialogs.AskNumber("Split item",
            $"{line.Line.Quantity:0.###} x {line.Line.ProductName}: how many to separate?", initialValue: 1, allowDecimals: true);
        if (quantity is null) return;

        // RunAsync shows the tab the server returns, so Lines are rebuilt with both parts.
        await RunAsync(() => _api.SplitLineAsync(Tab.Id, line.Line.Id, quantity.Value),
            "Item split. Tick the part to pay.");
    }

    private async Task VoidLineAsync()
    {
        if (Tab is null || SelectedLine is not { Line.IsOpen: true } line)
        { ShowError("Select an unpaid item to void."); return; }

        var reason = _dialogs.AskText("Void item",
            "Why is \"" + line.Line.ProductName + "\" being removed? (e.g. wrong drink, spilled)",
            null, true, okText: "Void");
        if (reason is null) return;

        await RunAsync(() => _api.VoidLineAsync(Tab.Id, line.Line.Id, reason),
            "Item voided; its stock was put back.");
        // RunAsync has already shown the server's updated tab, so its Status reflects the void.
        if (Tab?.Status == "Closed")
        {
            // Voiding the last unpaid item closes an empty tab: there is
            // nothing left to pay, so the tab closes itself.
            await LoadAsync();
        }
    }

    private async Task MoveAsync()
    {
        if (Tab is null) return;
        try
        {
            // Only active tables are offered. The tab keeps its name and note, and only its table
            // changes.
            var tables = (await _api.GetTablesAsync()).Where(t => t.IsActive).ToList();
            var table = _dialogs.PickFromList("Move " + Tab.Title + " to", tables, t => t.DisplayText);
            if (table is null) return;
            // RunAsync reports its own errors; the outer catch covers the table fetch.
            await RunAsync(
                () => _api.UpdateTabAsync(Tab.Id, new OpenTabDto(table.Id, Tab.Name, Tab.Note)),
                "Moved to " + table.Name + ".");
            // The list is reloaded whether or not the update succeeded.
            await LoadAsync();
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private async Task RenameAsync()
    {
        if (Tab is null) return;
        // The fourth argument is true when the tab has no table, where the name is its only label.
        // An empty answer is sent as a null name.
        var name = _dialogs.AskText("Tab name", "Name for this tab, e.g. John:",
            Tab.Name, Tab.TableId is null, okText: "OK");
        if (name is null) return;

        await RunAsync(
            () => _api.UpdateTabAsync(Tab.Id,
                new OpenTabDto(Tab.TableId, name.Length == 0 ? null : name, Tab.Note)),
            "Tab renamed.");
        await LoadAsync();
    }

    private void PrintBill()
    {
        if (Tab is null) return;
        // Uses the tab's own open lines, so ticks are ignored, and prints Tab.Total as the total.
        var lines = Tab.Lines.Where(l => l.IsOpen).ToList();
        if (lines.Count == 0) { ShowError("Nothing left to pay on this tab."); return; }
        try
        {
            TicketPrinter.PrintBill(_businessName, Tab.Title, Tab.Number,
                lines.Select(l => new BillLine(l.Quantity, l.NameWithChoices, l.LineTotal)).ToList(),
                Tab.Total);
        }
        catch (Exception ex) { ShowError("The bill did not print. " + ex.Message); }
    }

    /// <summary>Open a closed tab again. In pick mode the reopened tab is handed back
    /// to the till, ready to take the next round.</summary>
    private Task ReopenAsync()
    {
        if (Tab is not { } tab) return Task.CompletedTask;
        return ReopenAsync(tab.Id);
    }

    /// <summary>
    /// In manage mode the lists are reloaded and the reopened tab is selected, because it now
    /// appears among the open tabs.
    /// </summary>
    private async Task ReopenAsync(Guid id)
    {
        try
        {
            var tab = await _api.ReopenTabAsync(id);
            if (PickMode)
            {
                Choose(TabsAction.AddItems, [], tab);
                return;
            }
            await LoadAsync();
            SelectedTab = Tabs.FirstOrDefault(t => t.Id == tab.Id);
            ShowStatus(tab.Title + " is open again. Press Add items for the next round.");
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    /// <summary>Mark the selected tab's unpaid items as left without paying, on a closed tab.</summary>
    private async Task LeftUnpaidAsync()
    {
        if (Tab is not { } tab) return;
        // Example: open lines of 40 and 60 give 100 unpaid; paid or voided lines are not counted.
        var unpaid = tab.Lines.Where(l => l.IsOpen).Sum(l => l.LineTotal);
        // With nothing unpaid, the user is steered to closing the tab instead of recording a loss
        // of zero.
        if (unpaid <= 0)
        {
            ShowError("Everything on this tab is paid. Use Close empty tab instead.");
            return;
        }

        var note = _dialogs.AskText("Left without paying",
            $"{tab.Title} leaves K {unpaid:N2} unpaid. The items stay out of stock (they were drunk) and it shows in the " +
            "\"Left without paying\" report.\n\nIf you know them and they'll pay later, press Cancel, then Pay all → On account.\n\nWhat happened? (e.g. left around 22:30, three men in the corner)",
            null, true, okText: "Left without paying");
        if (note is null) return;

        // The note typed in the dialog is sent with the request. Afterwards the lists are reloaded
        // whether or not it succeeded.
        await RunAsync(() => _api.LeftUnpaidAsync(tab.Id, note),
            $"{tab.Title}: marked left without paying (K {unpaid:N2}).");
        await LoadAsync();
    }

    private async Task CloseTabAsync()
    {
        if (Tab is null) return;
        // The lists are then reloaded, moving the tab out of the open list if the close succeeded.
        await RunAsync(() => _api.CloseTabAsync(Tab.Id), "Tab closed.");
        await LoadAsync();
    }

    private async Task RunAsync(Func<Task<TabDto>> action, string done)
    {
        // A call made while busy is dropped without a message. Callers that reload afterwards
        // still do so.
        if (IsBusy) return;
        IsBusy = true;
        // The status is shown only after Show succeeds, so a failure leaves the error as the last
        // message.
        try { Show(await action()); ShowStatus(done); }
        catch (Exception ex) { ShowError(Describe(ex)); }
        finally { IsBusy = false; }
    }

    // ---- DJ tips on the tab ------------------------------------------
    public bool HasTabDj => TabDj.Count > 0;
    public string TabDjText
    {
        get
        {
            if (TabDj.Count == 0) return "";
            // Example: a Drink request of 20 with no name and a tip of 30 with no name, on a tab
            // totalling 150, read "drinks for the DJ K 20, tip for the DJ K 30" and "Bill + tips =
            // K 200.00".
            var tips = $"🎧 Also collect K {TabDj.Sum(r => r.Amount):N2} in tips with this bill: ";
            var parts = string.Join(", ", TabDj.Select(r =>
                $"{(r.Kind == "Drink" ? "drinks" : "tip")} for {r.ForName ?? "the DJ"} K {r.Amount:N0}"));
            // When Tab is null the sum is null, so the ?? falls back to the tips alone. Any Kind
            // other than "Drink" is worded as a tip.
            return tips + parts + $". Bill + tips = K {Tab?.Total + TabDj.Sum(r => r.Amount) ?? TabDj.Sum(r => r.Amount):N2}.";
        }
    }
    /// <summary>
    /// These commands are created on first read and cached in the fields below.
    /// </summary>
    public ICommand TabDjCashCommand => _djCash ??= new RelayCommand(async _ => await CollectTabDjAsync("Cash"));
    public ICommand TabDjMobileCommand => _djMobile ??= new RelayCommand(async _ => await CollectTabDjAsync("MobileMoney"));
    private ICommand? _djCash, _djMobile;
    private RegularDto? _regular;
    private ICommand? _barCode, _newBarCode, _giveReward;

    public ICommand BarCodeCommand => _barCode ??= new RelayCommand(async _ => await BarCodeAsync());
    public ICommand NewBarCodeCommand => _newBarCode ??= new RelayCommand(async _ => await NewBarCodeAsync());
    /// <summary>
    /// The reward comes from the command parameter; any other parameter type does nothing.
    /// </summary>
    public ICommand GiveRewardCommand => _giveReward ??= new RelayCommand(async p =>
    {
        if (p is RewardStatusDto r) await GiveRewardAsync(r);
    });

    /// <summary>
    /// Depends only on the tab's code, so it is true even when loading the regular's details
    /// failed.
    /// </summary>
    public bool HasRegular => Tab?.RegularCode is not null;

    /// <summary>"Regular" line for the tab: code, visits, spent, and what a visit gets them.</summary>
    public string RegularText
    {
        get
        {
            if (Tab?.RegularCode is not { } code) return "";
            var text = $"Regular {Spaced(code)}";
            if (_regular is { } r)
            {
                // Only rewards not yet ready are listed as progress; ready ones are offered
                // through ReadyRewards. One visit reads "1 visit", any other count "visits".
                var progress = r.Rewards.Where(x => !x.Ready).Select(x => x.Text).ToList();
                text += $"  ·  {r.Visits} {(r.Visits == 1 ? "visit" : "visits")}  ·  K {r.Spent:N0} spent"
                        + (progress is { Count: > 0 } ? "  ·  " + string.Join("; ", progress) : "");
            }
            return text;
        }
    }

    public bool HasReadyRewards => ReadyRewards.Count > 0;

    /// <summary>
    /// Six characters are split three and three, so "ABC123" becomes "ABC 123"; other lengths are
    /// returned unchanged.
    /// </summary>
    private static string Spaced(string code) => code.Length == 6 ? code[..3] + " " + code[3..] : code;

    private async Task LoadRegularAsync()
    {
        // State is reset first so details from the previously shown tab never stay on screen.
        _regular = null;
        ReadyRewards.Clear();
        if (Tab?.RegularCode is { } code)
        {
            try
            {
                _regular = await _api.GetRegularAsync(code);
                foreach (var r in _regular.Rewards.Where(r => r.Ready))
                    ReadyRewards.Add(r);
            }
            catch { }
        }
        OnPropertyChanged(nameof(HasRegular));
        OnPropertyChanged(nameof(RegularText));
        OnPropertyChanged(nameof(HasReadyRewards));
    }

    private async Task BarCodeAsync()
    {
        if (Tab is not { } tab) return;
        var typed = _dialogs.AskText("Bar code",
            "The customer's bar code (6 letters and digits, e.g. ACD 34F). Their visits count towards the bar's rewards.\n\n" +
            "Leave it empty to take it off this tab.", okText: "OK", initial: tab.RegularCode);
        if (typed is null) return;
        try
        {
            // An answer that is empty or only spaces takes the code off the tab. Otherwise the
            // text is sent as typed.
            await _api.SetTabBarCodeAsync(tab.Id, typed.Trim().Length == 0 ? null : typed);
            ShowStatus(typed.Trim().Length == 0
                ? "Bar code taken off the tab."
                : "Bar code on the tab: this visit counts.");
            // The tab is reloaded so RegularCode and the regular's details are shown.
            await LoadTabAsync(tab.Id);
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private async Task NewBarCodeAsync()
    {
        if (Tab is not { } tab) return;
        try
        {
            var made = await _api.NewBarCodeAsync();
            // Two calls are made: one for a new code and one to attach it. If the second fails,
            // the code is made but not on the tab.
            await _api.SetTabBarCodeAsync(tab.Id, made.Code);
            // Shown as an input box so the code can be copied off.
            _dialogs.AskText("New bar code",
                "Tell the customer their bar code. Ask them to keep it (a photo, or write it down): " +
                "they give it each time, or type it on the menu page when they order by phone. " +
                "Every night they come counts towards the bar's rewards.",
                okText: "Done", initial: Spaced(made.Code));
            await LoadTabAsync(tab.Id);
        }
        catch (Exception ex) { ShowError("Could not make a bar code (it needs the internet). " + Describe(ex)); }
    }

    private async Task GiveRewardAsync(RewardStatusDto reward)
    {
        if (Tab is not { } tab) return;
        if (!_dialogs.Confirm(
            $"Give \"{reward.Name}\" to {tab.Title}?\n\nIts count starts again from zero.", "Reward")) return;
        try
        {
            // The tab is reloaded afterwards, which refetches the regular and refreshes
            // ReadyRewards.
            await _api.GiveRewardAsync(tab.Id, reward.RewardId);
            ShowStatus("\"" + reward.Name + "\" given.");
            await LoadTabAsync(tab.Id);
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }
    public ObservableCollection<QrDjRequestDto> TabDj { get; } = new();
    public ObservableCollection<RewardStatusDto> ReadyRewards { get; } = new();

    private async Task LoadTabDjAsync()
    {
        TabDj.Clear();
        // Tips are only looked up for tabs whose Status is "Open"; other tabs show none.
        if (Tab is { Status: "Open" } t)
        {
            // Lookup failures are ignored and leave the list empty, which hides the tips line.
            try { foreach (var r in await _api.GetTabDjAsync(t.Id)) TabDj.Add(r); } catch { }
        }
        OnPropertyChanged(nameof(HasTabDj));
        OnPropertyChanged(nameof(TabDjText));
    }

    private async Task CollectTabDjAsync(string method)
    {
        if (Tab is not { } tab || TabDj.Count == 0) return;
        // The total is taken before collecting, so the dialog and final message use the amount the
        // user confirmed.
        var total = TabDj.Sum(r => r.Amount);
        if (!_dialogs.Confirm($"Did {tab.Title} pay K {total:N2} in tips " +
            $"{(method == "Cash" ? "in cash" : "by mobile money")}, with the bill?\n\n" +
            "Recorded as tips for the DJ or the performers, not a sale. The DJ's cash goes to him now; " +
            "performers are paid out from Table orders → Performers.", "Tips")) return;
        var failed = 0;
        // A copy is iterated because the awaits let other work run, and Show can clear TabDj while
        // this loop is running.
        foreach (var r in TabDj.ToList())
        {
            // Each request is collected on its own. One failure is reported and counted, and the
            // loop goes on with the rest.
            try { await _api.CollectQrDjAsync(r.Id, method); }
            catch (Exception ex) { failed++; ShowError(Describe(ex)); }
        }
        // The success message appears only when every request went through. The reload then lists
        // any that remain.
        if (failed == 0) ShowStatus($"K {total:N2} for the DJ recorded as his tip.");
        await LoadTabDjAsync();
    }
}

public enum TabsAction { None, AddItems, Pay }

/// <summary>
/// Lines is empty for AddItems, and for a Pay that covers only a room charge.
/// </summary>
public sealed record TabsChoice(TabsAction Action, TabDto Tab, IReadOnlyList<TabLineDto> Lines);
