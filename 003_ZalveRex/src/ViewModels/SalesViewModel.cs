/*
 * Runs the till screen: typed entries and scans are resolved to products and added to the
 * observable Cart, whose lines are then repeated, reduced, noted, discounted, voided, held or
 * paid. Totals are computed from Cart on each read, and OnCartChanged hooks each added line's
 * PropertyChanged so any quantity or discount edit re-raises them. EnableBar switches on bar mode:
 * tabs, rounds printed to station printers, takeaways, happy-hour prices, option choices and a
 * timer that polls table orders. Auto-shop and supermarket layouts attach their own child view
 * models. PayAsync reads _payingTab, _deposit, _takeaway, _jobCard and _exchangeCredit once, and
 * ClearSale resets all of them except the exchange credit, so they hold for one sale only.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using ZalveRex.Commands;
using ZalveRex.Contracts;
using ZalveRex.Documents;
using ZalveRex.Services;
using QuestPDF.Infrastructure;

namespace ZalveRex.ViewModels;

public sealed class SalesViewModel : ViewModelBase
{
    /// <summary>
    /// Null means the till is not in bar mode: IsBar tests this field, and each bar method returns
    /// early or does nothing while it is null.
    /// </summary>
    private BarApiClient _barApi;
    private bool _isAdmin;
    /// <summary>
    /// Tab that the next SendToTabAsync sends its round to. It is set by OrderForTabAsync or by an
    /// AddItems choice in the tab list, and cleared after a round is sent or when a takeaway or tab
    /// payment starts.
    /// </summary>
    private TabDto _currentTab;
    /// <summary>
    /// Tab whose open lines are loaded for payment. PayAsync puts its number and title in the sale
    /// note and sends its id with the sale.
    /// </summary>
    private TabDto _payingTab;
    /// <summary>
    /// Takeaway customer for the current sale. PayAsync sends it with the sale only when no tab is
    /// being paid.
    /// </summary>
    private TakeawayDto _takeaway;
    private ICommand _takeawayCommand;
    private ICommand _kitchenCommand;
    /// <summary>
    /// Deposit already taken for a room or a job card. AlreadyPaid hands it to the payment dialog
    /// as a payment that is already made.
    /// </summary>
    private PendingPayment _deposit;
    private ICommand _roomsCommand;
    private ICommand _tabsCommand;
    private ICommand _sendToTabCommand;
    private ICommand _noteCommand;
    private ICommand _moreOfLineCommand;
    private ICommand _lessOfLineCommand;
    private BarMenuViewModel _barMenu;
    private ICommand _qrOrdersCommand;
    private DispatcherTimer _qrTimer;
    private bool _qrOpen;
    private int _qrWaiting;
    /// <summary>
    /// Counts polls skipped while table ordering is closed, so CheckQrAsync can reach the server on
    /// every eighth tick only.
    /// </summary>
    private int _qrIdleTicks;
    /// <summary>
    /// Ids of the orders that were pending at the last successful poll. It stays null until then,
    /// so the first poll never treats its orders as new arrivals.
    /// </summary>
    private HashSet<Guid> _qrKnown;
    /// <summary>
    /// Starts at the default value, so the first beep for an overdue order is never held back by
    /// the 30-second gap.
    /// </summary>
    private DateTimeOffset _qrLastBeep;
    private readonly ProductsApiClient _productsApi;
    private readonly CustomersApiClient _customersApi;
    private readonly SalesApiClient _salesApi;
    private readonly QuotationsApiClient _quotationsApi;
    private readonly IDialogService _dialogs;
    private readonly BusinessProfile _business;
    private readonly ProductImageCache _images;
    private ProductImageViewModel _imageViewer;
    private CartLine _selectedLine;
    /// <summary>
    /// Receipt number of the last sale paid on this till, offered as the default in ReprintAsync.
    /// </summary>
    private long? _lastSaleNumber;
    /// <summary>
    /// Refund from an exchange return, waiting to be used as a prepayment on the next PayAsync. It
    /// survives a cancelled sale and is only cleared once a paid sale shows a payment with its
    /// reference.
    /// </summary>
    private PendingPayment _exchangeCredit;
    /// <summary>
    /// Mobile-money availability cached by MobileMoneyAsync, with _mobileMoneyAt as the time of the
    /// last successful fetch.
    /// </summary>
    private MobileMoneyAvailabilityDto _mobileMoney;
    private DateTime _mobileMoneyAt;
    private ICommand _holdCommand;
    private ICommand _heldCommand;
    private PartsCounterViewModel _partsCounter;
    private AutoShopApiClient _autoShopApi;
    /// <summary>
    /// Job card loaded by LoadJobCardAsync. Its lines carry JobCardLineId, so BlockJobLine can
    /// refuse edits to them.
    /// </summary>
    private JobCardDto _jobCard;
    private ScanLaneViewModel _scanLane;

    /// <summary>
    /// Called once the bar client is known. It builds the bar menu with the same product client and
    /// image cache, and subscribes to TillSettings.Changed so that switching to the bar layout
    /// reloads the menu. It then raises the mode flags bound by the view and starts polling for
    /// table orders.
    /// </summary>
    public void EnableBar(BarApiClient api, bool isAdmin)
    {
        _barApi = api;
        _isAdmin = isAdmin;
        _barMenu = new BarMenuViewModel(this, _productsApi, _images, api);
        TillSettings.Changed += () =>
        {
            OnPropertyChanged(nameof(UsesBarTill));
            if (UsesBarTill)
                _ = _barMenu.LoadAsync();
        };
        OnPropertyChanged(nameof(IsBar));
        OnPropertyChanged(nameof(IsNotBar));
        OnPropertyChanged(nameof(UsesBarTill));
        StartQrWatch();
    }

    /// <summary>
    /// Created on first use. Outside bar mode the command does nothing.
    /// </summary>
    public ICommand QrOrdersCommand => _qrOrdersCommand ??= new RelayCommand(_ =>
    {
        if (_barApi != null)
            _dialogs.ShowQrOrders(new QrOrdersViewModel(_barApi, _dialogs, _isAdmin, _business.Name));
    });

    public bool QrOrderingOpen => _qrOpen;

    public bool HasQrWaiting => _qrWaiting > 0;

    /// <summary>
    /// With no orders waiting the button reads "Table orders"; with 2 waiting it reads "Table
    /// orders (2)".
    /// </summary>
    public string QrButtonText => _qrWaiting <= 0 ? "Table orders" : $"Table orders ({_qrWaiting})";

    /// <summary>
    /// Singular and plural wording: 1 gives "1 table order waiting…", and 3 gives "3 table orders
    /// waiting. Tap to answer them."
    /// </summary>
    public string QrStripText => _qrWaiting switch
    {
        0 => "Taking table orders by phone. Nothing waiting.",
        1 => "1 table order waiting. Tap to answer it.",
        var waiting => $"{waiting} table orders waiting. Tap to answer them."
    };

    /// <summary>
    /// The guard keeps a single timer. The direct call after Start fills the badge and strip at
    /// once instead of after the first 8-second tick.
    /// </summary>
    private void StartQrWatch()
    {
        if (_qrTimer != null)
            return;
        _qrTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _qrTimer.Tick += async (_, _) => await CheckQrAsync();
        _qrTimer.Start();
        _ = CheckQrAsync();
    }

    /// <summary>
    /// While ordering is open, each 8-second tick polls. While it is closed, the post-increment
    /// lets a poll through only when the counter is a multiple of 8: calls 0, 8, 16 and so on,
    /// about once every 64 seconds. The counter does not move while ordering is open, because the
    /// || short-circuits before reaching it.
    /// </summary>
    private async Task CheckQrAsync()
    {
        if (_barApi == null)
            return;
        if (!_qrOpen && _qrIdleTicks++ % 8 != 0)
            return;

        try
        {
            var qr = await _barApi.GetQrOrdersAsync(default);
            // Only orders whose status is "Pending" count as waiting, for the beep, the badge and
            // the strip text.
            var pending = qr.Orders.Where(o => o.Status == "Pending").ToList();
            var now = DateTimeOffset.Now;
            if (!_dialogs.IsQrOrdersOpen)
            {
                // Beeps when a pending id was not in the last poll, or when some order has waited
                // over a minute and the last beep was over 30 seconds ago. An order left for five
                // minutes therefore beeps at most once every 30 seconds, in practice on about
                // every fourth 8-second tick. No beep while the table orders dialog is already
                // open.
                if ((_qrKnown != null && pending.Any(o => !_qrKnown.Contains(o.Id)))
                    || (pending.Any(o => now - o.CreatedAt > TimeSpan.FromMinutes(1)) && now - _qrLastBeep > TimeSpan.FromSeconds(30)))
                {
                    SystemSounds.Exclamation.Play();
                    _qrLastBeep = now;
                }
            }
            // Replaced after the beep check, so the next poll compares against this poll's orders.
            _qrKnown = pending.Select(o => o.Id).ToHashSet();
            _qrOpen = qr.OrderingOpen;
            _qrWaiting = pending.Count;
        }
        catch
        {
            // A failed poll reports ordering as closed with nothing waiting, which also drops
            // polling to the slow, every-eighth-tick rate until a poll succeeds.
            _qrOpen = false;
            _qrWaiting = 0;
        }

        // The window badge is updated even after a failure, showing 0 in that case.
        WindowFront.SetBadge(_qrWaiting);
        try
        {
            // The count of ready kitchen orders is fetched separately. If that call fails, the
            // previous ready count stays on the window.
            var kitchen = await _barApi.GetKitchenOrdersAsync(default);
            WindowFront.SetReady(kitchen.Count(k => k.IsReady));
        }
        catch
        {
        }

        // The properties are raised on each call that reaches the server, so the view refreshes
        // after both success and failure.
        OnPropertyChanged(nameof(QrOrderingOpen));
        OnPropertyChanged(nameof(HasQrWaiting));
        OnPropertyChanged(nameof(QrButtonText));
        OnPropertyChanged(nameof(QrStripText));
    }

    public BarMenuViewModel BarMenu => _barMenu;

    /// <summary>
    /// Requires bar mode and the "BarMenu" layout. TillSettings is loaded on each read, so a layout
    /// change shows up on the next read.
    /// </summary>
    public bool UsesBarTill => IsBar && TillSettings.Load().EffectiveLayout == "BarMenu";

    /// <summary>
    /// The tapped line becomes the selection before Repeat, because Repeat acts on SelectedLine and
    /// would otherwise change whichever line was selected before.
    /// </summary>
    public ICommand MoreOfLineCommand => _moreOfLineCommand ??= new RelayCommand(p =>
    {
        if (p is not CartLine line)
            return;
        SelectedLine = line;
        Repeat();
    });

    public ICommand LessOfLineCommand => _lessOfLineCommand ??= new RelayCommand(p =>
    {
        if (p is not CartLine line)
            return;
        SelectedLine = line;
        Less();
    });

    /// <summary>
    /// Gives the bar menu the same happy-hour price that AddToCart would charge.
    /// </summary>
    internal (decimal Price, bool IsHappyHour) MenuPrice(ProductDto product) => BarPrice(product);

    /// <summary>
    /// Refused while tab lines are in the cart. AddToCart adds one unit or merges one into a
    /// matching line, so only quantity − 1 is added here. For example, 3 on a fresh line gives 1 +
    /// 2 = 3, and 3 on an existing line of 2 gives 2 + 1 + 2 = 5. A null line means the options
    /// dialog was cancelled, and nothing is added.
    /// </summary>
    internal void AddFromMenu(ProductDto product, decimal quantity)
    {
        if (Cart.Any(l => l.IsFromTab))
        {
            ShowError("The till is paying a " + BarWords.Tab + ". Press PAY, or Cancel to stop.");
            return;
        }
        var line = AddToCart(product);
        if (line == null)
            return;
        if (quantity > 1)
            line.Quantity += quantity - 1;
        ShowStatus(quantity > 1 ? $"Added {quantity:0.##} × {product.Name}." : "Added " + product.Name + ".");
    }

    /// <summary>
    /// Starts the dialog at 1. Its null result is passed straight back to the caller.
    /// </summary>
    internal decimal? AskMenuQuantity(string name)
        => _dialogs.AskNumber("Quantity", "How many " + name + "?", 1m, true);

    /// <summary>
    /// Fetches the tab so its current title is shown, then sets _currentTab, so SendToTabAsync
    /// sends to this tab without opening the tab list. Items already in the cart stay. Returns true
    /// only when the tab loaded.
    /// </summary>
    internal async Task<bool> OrderForTabAsync(Guid tabId)
    {
        if (_barApi == null)
            return false;
        if (Cart.Any(l => l.IsFromTab))
        {
            ShowError("The till is paying a " + BarWords.Tab + ". Finish or cancel that first.");
            return false;
        }
        try
        {
            var tab = await _barApi.GetTabAsync(tabId, default);
            _currentTab = tab;
            TicketText = "Order for " + tab.Title;
            ShowStatus($"Tap the items for {tab.Title}, then press {BarWords.SendToTab}.");
            return true;
        }
        catch (Exception ex)
        {
            ShowError(Describe(ex));
            return false;
        }
    }

    /// <summary>
    /// Loads only the tab's open lines. A tab with no open lines and no room is refused. The result
    /// is true only when LoadTabIntoCartAsync ended with this tab as _payingTab, so a declined
    /// "clear the till" prompt or a failed load returns false.
    /// </summary>
    internal async Task<bool> PayTabFromBoardAsync(Guid tabId)
    {
        if (_barApi == null)
            return false;
        try
        {
            var tab = await _barApi.GetTabAsync(tabId, default);
            var open = tab.Lines.Where(l => l.IsOpen).ToList();
            if (open.Count == 0 && !tab.HasRoom)
            {
                ShowError(tab.Title + " has nothing to pay. Close it on Tab details.");
                return false;
            }
            await LoadTabIntoCartAsync(tab, open);
            return _payingTab?.Id == tab.Id;
        }
        catch (Exception ex)
        {
            ShowError(Describe(ex));
            return false;
        }
    }

    public bool IsBar => _barApi != null;

    public bool IsNotBar => !IsBar;

    /// <summary>
    /// The tab, send, note, rooms and takeaway commands are created on first use and kept. The
    /// methods they call check for bar mode themselves.
    /// </summary>
    public ICommand TabsCommand => _tabsCommand ??= new RelayCommand(async _ => await OpenTabsAsync());

    public ICommand SendToTabCommand => _sendToTabCommand ??= new RelayCommand(async _ => await SendToTabAsync());

    public ICommand NoteCommand => _noteCommand ??= new RelayCommand(_ => AddNote());

    public ICommand RoomsCommand => _roomsCommand ??= new RelayCommand(_ => OpenRooms());

    public ICommand TakeawayCommand => _takeawayCommand ??= new RelayCommand(_ => StartTakeaway());

    public ICommand KitchenCommand => _kitchenCommand ??= new RelayCommand(_ =>
    {
        if (_barApi != null)
            _dialogs.ShowKitchen(new KitchenViewModel(_barApi));
    });

    public bool IsTakeaway => _takeaway != null;

    /// <summary>
    /// Refused while a tab is being paid. Either prompt can be cancelled and the existing takeaway
    /// is then kept. An empty phone answer is stored as null. Choosing a takeaway drops any tab
    /// picked for ordering, since a takeaway is paid at the till and sent with the sale.
    /// </summary>
    private void StartTakeaway()
    {
        if (Cart.Any(l => l.IsFromTab))
        {
            ShowError("The till is paying a " + BarWords.Tab + ". Finish or cancel that first.");
            return;
        }
        var name = _dialogs.AskText("Takeaway", "Customer's name (the kitchen calls it when the food is ready):", _takeaway?.Name, true, "Next");
        if (name == null)
            return;
        var phone = _dialogs.AskText("Takeaway", name + "'s phone number (optional), to call when it's ready:", _takeaway?.Phone, false, "OK");
        if (phone == null)
            return;
        _takeaway = new TakeawayDto(name, phone.Length == 0 ? null : phone);
        _currentTab = null;
        TicketText = "Takeaway: " + name;
        OnPropertyChanged(nameof(IsTakeaway));
        ShowStatus(Cart.Count == 0
            ? "Takeaway for " + name + ": add the items, then press PAY. The kitchen gets the order once it is paid."
            : "Takeaway for " + name + ": press PAY. The kitchen gets the order once it is paid.");
    }

    /// <summary>
    /// Three results. Null means no options apply: not a bar, no option groups for the product, or
    /// the dialog returned an empty list. A record with Cancelled set means the dialog returned
    /// null and the product must not be added. Otherwise the record holds the picked ids, their
    /// display text and the summed extra price.
    /// </summary>
    private PickedChoices AskChoices(ProductDto product)
    {
        if (_barApi == null || !_choices.TryGetValue(product.Id, out var groups) || groups.Count == 0)
            return null;
        var picked = _dialogs.AskChoices(product.Name, groups);
        if (picked == null)
            return new PickedChoices(true, null, null, 0m);
        if (picked.Count == 0)
            return null;
        var options = groups.SelectMany(g => g.Options).Where(o => picked.Contains(o.Id)).ToList();
        // Options with an extra price show it. For example, "Large" at 5 and "Ice" at 0 give
        // "Large +K5, Ice" with Extra 5.
        var text = string.Join(", ", options.Select(o => o.ExtraPrice > 0 ? $"{o.Name} +K{o.ExtraPrice:0.##}" : o.Name));
        return new PickedChoices(false, picked, text, options.Sum(o => o.ExtraPrice));
    }

    /// <summary>
    /// Each active happy hour is listed with its discount and end time, separated by "; ". With
    /// none active the text is empty.
    /// </summary>
    public string HappyHourText => _happyHours.Count != 0
        ? "Happy hour: " + string.Join("; ", _happyHours.Select(h => $"{h.Name}, {h.DiscountPercent:0.##}% off until {h.EndsAt}"))
        : "";

    public bool HasHappyHour => _happyHours.Count > 0;

    /// <summary>
    /// Reloads printer settings and then the bar lookup tables. Each table is loaded in its own try
    /// block, so a failure keeps that table's previous contents without stopping the other. Happy
    /// hours load last.
    /// </summary>
    private async Task LoadBarAsync()
    {
        if (_barApi == null)
            return;
        _printers = PrinterSettings.Load();
        try
        {
            var stations = await _barApi.GetStationsAsync(default);
            // Maps category id to station name, leaving out categories whose station is "None".
            // Duplicate category ids would make ToDictionary throw, and that is caught with the
            // rest.
            _stations = stations.Where(s => s.Station != "None").ToDictionary(s => s.CategoryId, s => s.Station);
        }
        catch (Exception)
        {
        }
        try
        {
            var groups = await _barApi.GetChoicesAsync(default);
            // Turns groups-with-products into product id → its groups. Only active groups that
            // have options are kept, and each product's groups are sorted by SortOrder, then Name,
            // for the choices dialog.
            _choices = groups
                .Where(g => g.IsActive && g.Options.Count > 0)
                .SelectMany(g => g.ProductIds.Select(id => (Id: id, Group: g)))
                .GroupBy(x => x.Id)
                .ToDictionary(x => x.Key, x => x.Select(y => y.Group).OrderBy(g => g.SortOrder).ThenBy(g => g.Name).ToList());
        }
        catch (Exception)
        {
        }
        await LoadHappyHoursAsync();
    }

    /// <summary>
    /// The load time is recorded only on success. After a failure the list stays as it was and
    /// looks stale to BarPrice, which starts another load on its next call.
    /// </summary>
    private async Task LoadHappyHoursAsync()
    {
        if (_barApi == null)
            return;
        try
        {
            _happyHours = await _barApi.GetActiveHappyHoursAsync(default);
            _happyHoursLoadedAt = DateTime.Now;
            OnPropertyChanged(nameof(HappyHourText));
            OnPropertyChanged(nameof(HasHappyHour));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Outside bar mode this returns the list price. A list older than a minute starts a reload in
    /// the background, but this call prices from the current list. A happy hour with no categories
    /// covers all products; otherwise the product's category must be listed. The largest discount
    /// wins. For example, 25.00 at 20% gives 25 × 80 / 100 = 20.00, and 10.05 at 50% gives 5.025,
    /// rounded away from zero to 5.03.
    /// </summary>
    private (decimal Price, bool IsHappyHour) BarPrice(ProductDto product)
    {
        if (_barApi == null)
            return (product.UnitPrice, false);
        if (DateTime.Now - _happyHoursLoadedAt > TimeSpan.FromMinutes(1))
            _ = LoadHappyHoursAsync();
        var best = _happyHours
            .Where(h => h.CategoryIds.Count == 0
                || (product.CategoryId is Guid categoryId && h.CategoryIds.Contains(categoryId)))
            .MaxBy(h => h.DiscountPercent);
        if (best != null)
            return (decimal.Round(product.UnitPrice * (100 - best.DiscountPercent) / 100, 2, MidpointRounding.AwayFromZero), true);
        return (product.UnitPrice, false);
    }

    /// <summary>
    /// Job-card lines are checked first and show their own message. Lines from a tab and room-hire
    /// lines are then refused. A null line or an ordinary line returns false with no message.
    /// </summary>
    private bool BlockTabLine(CartLine line)
    {
        if (BlockJobLine(line))
            return true;
        if (line == null || (!line.IsFromTab && !line.IsRoomCharge))
            return false;
        ShowError("Items from a tab can't be changed here. Use Tabs to split them, or Void line to leave one on the tab.");
        return true;
    }

    /// <summary>
    /// Null outside bar mode, so non-bar sales send no happy-hour flag.
    /// </summary>
    private bool? HappyHourFlag(CartLine line)
    {
        if (!IsBar)
            return null;
        return line.IsHappyHour;
    }

    /// <summary>
    /// Clears all bar state for the sale. IsTakeaway is raised only when a takeaway was set,
    /// because only then does it change.
    /// </summary>
    private void ResetBar()
    {
        _payingTab = null;
        _currentTab = null;
        _deposit = null;
        if (_takeaway != null)
        {
            _takeaway = null;
            OnPropertyChanged(nameof(IsTakeaway));
        }
    }

    /// <summary>
    /// Null when there is no deposit. PayAsync adds any capped exchange credit to this before
    /// opening the payment dialog.
    /// </summary>
    private IEnumerable<PendingPayment> AlreadyPaid => _deposit != null ? new[] { _deposit } : null;

    private void OpenRooms()
    {
        if (_barApi == null)
            return;
        _dialogs.ShowRooms(new RoomsViewModel(_barApi, _dialogs));
    }

    /// <summary>
    /// An AddItems choice only picks the tab, as OrderForTabAsync does, and is refused while a tab
    /// is being paid. Any other choice loads the lines that came back from the tab list for
    /// payment.
    /// </summary>
    private async Task OpenTabsAsync()
    {
        if (_barApi == null)
            return;
        var choice = _dialogs.ShowTabs(new TabsViewModel(_barApi, _dialogs, _isAdmin, _business.Name, false));
        if (choice == null)
            return;
        if (choice.Action == TabsAction.AddItems)
        {
            if (Cart.Any(l => l.IsFromTab))
            {
                ShowError("The till is paying a " + BarWords.Tab + ". Finish or cancel that first.");
                return;
            }
            _currentTab = choice.Tab;
            TicketText = "Order for " + choice.Tab.Title;
            ShowStatus($"Add the items for {choice.Tab.Title}, then press {BarWords.SendToTab}.");
            return;
        }
        await LoadTabIntoCartAsync(choice.Tab, choice.Lines);
    }

    /// <summary>
    /// Asks before clearing a non-empty till. All products are fetched once to fill in SKU, tax
    /// rate and discount cap for each tab line. A line whose product is missing gets an empty SKU,
    /// zero tax and no cap. The tab's own price, happy-hour flag and note are kept, and TabLineId
    /// ties each cart line back to the tab.
    /// </summary>
    private async Task LoadTabIntoCartAsync(TabDto tab, IReadOnlyList<TabLineDto> lines)
    {
        if (Cart.Count > 0 && !_dialogs.Confirm("The till has items. Clear them and load the " + BarWords.Tab + "?", BarWords.PayTab))
            return;
        Cart.Clear();
        ShowStatus("Loading " + tab.Title + "...");
        try
        {
            var all = await _productsApi.GetProductsAsync(null, default);
            var products = all.ToDictionary(p => p.Id);
            foreach (var line in lines)
            {
                products.TryGetValue(line.ProductId, out var product);
                Cart.Add(new CartLine(line.ProductId, product?.Sku ?? "", line.NameWithChoices, line.UnitPrice, true,
                        product?.TaxRate ?? 0m, product?.MaxDiscountPercent, 0m, null)
                    {
                        TabLineId = line.Id,
                        CategoryId = product?.CategoryId,
                        IsHappyHour = line.IsHappyHour,
                        Note = line.Note
                    }.WithQuantity(line.Quantity));
            }

            var roomNote = "";
            _deposit = null;
            // Room hire and deposit are added only when the lines given are as many as the tab's
            // open lines. Paying only part of a tab leaves the room charge for the final payment.
            if (tab.HasRoom && lines.Count == tab.Lines.Count(l => l.IsOpen) && _barApi != null)
            {
                var room = await _barApi.GetRoomChargeAsync(tab.Id, default);
                var hire = room.Charge;
                // Hire is added only when the charge is above zero, but the charge's explanation
                // still goes into the status when it is zero. The deposit method defaults to
                // "Cash" when the room has none.
                if (hire != null && hire.Charge > 0)
                {
                    products.TryGetValue(hire.ProductId, out var hireProduct);
                    Cart.Add(new CartLine(hire.ProductId, hireProduct?.Sku ?? "", $"Room hire: {hire.RoomName} ({hire.TimeText})", hire.Charge, true,
                        hireProduct?.TaxRate ?? 0m, hireProduct?.MaxDiscountPercent, 0m, null)
                    {
                        IsRoomCharge = true
                    });
                }
                if (room.Charge != null)
                    roomNote = " " + room.Charge.Explanation;
                if (room.Deposit > 0)
                {
                    _deposit = new PendingPayment(room.DepositMethod ?? "Cash", room.Deposit, room.DepositReference, room.Deposit, true, null);
                    roomNote += $" Deposit already paid: K {room.Deposit:N2}.";
                }
            }

            // _payingTab is set only after all lines and the room charge have loaded, and the tab
            // picked for ordering is dropped so the cart cannot be sent back as a round.
            _payingTab = tab;
            _currentTab = null;
            SelectedLine = Cart.FirstOrDefault();
            TicketText = "Paying " + tab.Title;
            ShowStatus($"{tab.Title}: K {Total:N2} to pay. Press PAY.{roomNote}");
        }
        catch (Exception ex)
        {
            // On a failure the partly filled cart is emptied.
            Cart.Clear();
            ShowError("Could not load the " + BarWords.Tab + ". " + Describe(ex));
        }
    }

    /// <summary>
    /// Refused while busy, when the cart is empty, while a tab is being paid, or when any line has
    /// a discount, because discounts are given only when the tab is paid.
    /// </summary>
    private async Task SendToTabAsync()
    {
        if (_barApi == null || IsBusy)
            return;
        if (Cart.Count == 0)
        {
            ShowError("Add the items first, then press " + BarWords.SendToTab + ".");
            return;
        }
        if (Cart.Any(l => l.IsFromTab))
        {
            ShowError("The till is paying a " + BarWords.Tab + ". Press PAY, or Cancel to stop.");
            return;
        }
        if (Cart.Any(l => l.Discount > 0))
        {
            ShowError("Discounts are given when the " + BarWords.Tab + " is paid. Remove the discount first.");
            return;
        }

        var tab = _currentTab;
        if (tab == null)
        {
            // With no tab picked first, the tab list opens in order mode, and only an AddItems choice
            // continues.
            var choice = _dialogs.ShowTabs(new TabsViewModel(_barApi, _dialogs, _isAdmin, _business.Name, true));
            if (choice == null || choice.Action != TabsAction.AddItems)
                return;
            tab = choice.Tab;
        }

        IsBusy = true;
        try
        {
            // Each cart line becomes a round line with its product, quantity, note, happy-hour
            // flag and option ids. The tickets are then built from the lines the server returns,
            // each going to the station named on it.
            var round = await _barApi.AddRoundAsync(tab.Id,
                Cart.Select(l => new RoundLineDto(l.ProductId, l.Quantity, l.Note, l.IsHappyHour, l.ChoiceIds)).ToList(),
                default);
            // With tab number 12, round 3 and kitchen order 45, the title ends "12, round 3,
            // kitchen #45". Without a kitchen number the last part is left off.
            var ticketTitle = $"{BarWords.TabTitle} {round.Tab.Number}, round {round.Round}"
                + (round.KitchenOrderNumber is long kitchenNumber ? $", kitchen #{kitchenNumber}" : "");
            // PrintTickets returns text that is appended to the status. Trim removes the trailing
            // space when it is empty.
            var printed = TicketPrinter.PrintTickets(_printers, round.Tab.Title, ticketTitle, Waiter,
                round.Lines.Select(l => (l.Station, new TicketLine(l.Quantity, l.ProductName, JoinNote(l.Choices, l.Note)))));
            // After a round is sent the till is emptied and the tab is forgotten, so the next
            // round needs a tab chosen again.
            Cart.Clear();
            SelectedLine = null;
            InputText = "";
            _currentTab = null;
            TicketText = "Sent to " + round.Tab.Title;
            ShowStatus($"Round {round.Round} added to {round.Tab.Title}. {BarWords.TabTitle} total K {round.Tab.Total:N2}. {printed}".Trim());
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
    /// Needs a selected line. Tab, room-hire and job-card lines are refused. Cancelling the prompt
    /// keeps the old note, and an empty answer removes it.
    /// </summary>
    private void AddNote()
    {
        var line = SelectedLine;
        if (line == null)
        {
            ShowError("Select the item to add a note to.");
            return;
        }
        if (BlockTabLine(line))
            return;
        var note = _dialogs.AskText("Note", "Note for " + line.Name + ", printed on the ticket (e.g. no ice, well done):", line.Note, false, "OK");
        if (note == null)
            return;
        line.Note = note;
        ShowStatus(note.Length == 0 ? "Note removed." : "Note added to " + line.Name + ".");
    }

    /// <summary>
    /// Only lines not already sent on a tab round and whose category's station is "Kitchen" are
    /// printed. Tab lines were printed when their round was sent. The takeaway is passed in because
    /// PayAsync has already cleared _takeaway.
    /// </summary>
    private void AfterSaleBar(SaleDto sale, IReadOnlyList<CartLine> sold, TakeawayDto takeaway)
    {
        if (_barApi == null)
            return;
        var kitchenLines = sold
            .Where(l => !l.IsFromTab && l.CategoryId is Guid categoryId && _stations.GetValueOrDefault(categoryId) == "Kitchen")
            .Select(l => ("Kitchen", new TicketLine(l.Quantity, l.Name, l.KitchenNote)))
            .ToList();
        var number = sale.KitchenOrderNumber is long kitchenNumber ? $"#{kitchenNumber}" : "";
        if (kitchenLines.Count > 0)
        {
            // A takeaway ticket is titled with the kitchen number and the customer's name. A
            // counter sale uses the sale number.
            var title = takeaway != null
                ? ("TAKEAWAY " + number + ": " + takeaway.Name).Replace("  ", " ")
                : $"Counter sale #{sale.Number}";
            // The subtitle is the takeaway phone, otherwise "Kitchen #45" when a kitchen number
            // exists, otherwise nothing.
            var subtitle = takeaway?.Phone ?? (number.Length > 0 ? "Kitchen " + number : null);
            var printed = TicketPrinter.PrintTickets(_printers, title, subtitle, Waiter, kitchenLines);
            ShowStatus(StatusMessage + " " + printed);
        }
        if (takeaway != null && number.Length > 0)
            ShowStatus(StatusMessage + $" Takeaway order {number} for {takeaway.Name}: on the kitchen screen.");
        // Runs again after ClearSale in PayAsync, so any bar state set during the dialog is also
        // dropped.
        ResetBar();
    }

    /// <summary>
    /// Blank parts are dropped. "Large" and "no ice" give "Large  ·  no ice", and two blanks give
    /// null.
    /// </summary>
    private static string JoinNote(string choices, string note)
    {
        var text = string.Join("  ·  ", new[] { choices, note }.Where(t => !string.IsNullOrWhiteSpace(t)));
        return text.Length > 0 ? text : null;
    }

    /// <summary>
    /// The name after the "Serving: " prefix of ServedByText. Any other text gives null.
    /// </summary>
    private string Waiter => ServedByText.StartsWith("Serving: ") ? ServedByText.Substring("Serving: ".Length) : null;

    /// <summary>
    /// Loaded once here and again on each LoadBarAsync. The round and kitchen tickets print with
    /// this copy.
    /// </summary>
    private PrinterSettings _printers = PrinterSettings.Load();
    private List<ActiveHappyHourDto> _happyHours = new();
    private DateTime _happyHoursLoadedAt = DateTime.MinValue;
    private Dictionary<Guid, string> _stations = new();
    private Dictionary<Guid, List<ChoiceGroupDto>> _choices = new();
    private string _inputText = "";
    private CustomerOption _selectedCustomer = CustomerOption.WalkIn;
    private string _ticketText = "New sale";
    private DateTime _saleDate = DateTime.Today;

    /// <summary>
    /// Bound to the till grid. Totals, the stock warning and line hooks all follow its changes
    /// through OnCartChanged.
    /// </summary>
    public ObservableCollection<CartLine> Cart { get; } = new();

    public string ServedByText { get; set; } = "";

    public ObservableCollection<CustomerOption> CustomerOptions { get; } = new() { CustomerOption.WalkIn };

    /// <summary>
    /// Serializes FindAndAddAsync, so a scan that arrives while a typed search is still running
    /// waits instead of working on the cart at the same time.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _entryLock = new(1, 1);

    /// <summary>
    /// Checked by ApplyDiscount only.
    /// </summary>
    public bool MayDiscount { get; init; } = true;

    public SalesColumns Columns { get; } = new SalesColumns();

    /// <summary>
    /// Only sets up commands and handlers. Data loads later through LoadAsync. The parts and scan
    /// layouts hook TillSettings.Changed only when the business type matches.
    /// </summary>
    public SalesViewModel(ProductsApiClient productsApi, CustomersApiClient customersApi, SalesApiClient salesApi,
        QuotationsApiClient quotationsApi, IDialogService dialogs, BusinessProfile business, ProductImageCache images)
    {
        _images = images;
        ShowImageCommand = new RelayCommand(_ => ShowImageWindow());
        _productsApi = productsApi;
        _customersApi = customersApi;
        _salesApi = salesApi;
        _quotationsApi = quotationsApi;
        _dialogs = dialogs;
        _business = business;
        _business.FeaturesChanged += (_, _) => OnPropertyChanged(nameof(HasPictureWindow));

        // Appends a key. The InputText setter rejects any result that is not a valid entry.
        KeyCommand = new RelayCommand(p =>
        {
            if (p is string key)
                InputText += key;
        });
        TodayCommand = new RelayCommand(_ => SaleDate = DateTime.Today);
        DeleteCommand = new RelayCommand(_ =>
        {
            if (InputText.Length > 0)
                InputText = InputText.Substring(0, InputText.Length - 1);
        });
        ClearEntryCommand = new RelayCommand(_ => InputText = "");
        EnterCommand = new RelayCommand(async _ => await EnterAsync());
        RepeatCommand = new RelayCommand(_ => Repeat());
        LessCommand = new RelayCommand(_ => Less());
        // The first press clears a typed entry. A press with nothing typed asks to cancel the
        // sale.
        EscapeCommand = new RelayCommand(_ =>
        {
            if (InputText.Length > 0)
            {
                InputText = "";
                return;
            }
            CancelSale();
        });
        CancelSaleCommand = new RelayCommand(_ => CancelSale());
        EditQuantityCommand = new RelayCommand(_ => EditQuantity());
        DiscountCommand = new RelayCommand(_ => ApplyDiscount());
        // Opens product lookup with whatever is typed, bypassing exact-match adding.
        LookupCommand = new RelayCommand(async _ => await LookupAsync(InputText.Trim(), null));
        VoidLineCommand = new RelayCommand(_ => VoidLine());
        UpCommand = new RelayCommand(_ => MoveSelection(-1));
        DownCommand = new RelayCommand(_ => MoveSelection(1));
        PayCommand = new RelayCommand(async _ => await PayAsync());
        PrintQuoteCommand = new RelayCommand(async _ => await PrintQuoteAsync());
        ReprintCommand = new RelayCommand(async _ => await ReprintAsync());
        ReturnCommand = new RelayCommand(async _ => await ReturnAsync());
        CustomerPaymentCommand = new RelayCommand(async _ => await ReceiveCustomerPaymentAsync());

        Cart.CollectionChanged += OnCartChanged;
        InitPartsCounter();
        InitScanLane();
    }

    public string WelcomeText => "Welcome to " + _business.Name;

    public ICommand ShowImageCommand { get; }
    public ICommand KeyCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ClearEntryCommand { get; }
    public ICommand EnterCommand { get; }
    public ICommand RepeatCommand { get; }
    public ICommand LessCommand { get; }
    public ICommand EscapeCommand { get; }
    public ICommand CancelSaleCommand { get; }
    public ICommand EditQuantityCommand { get; }
    public ICommand DiscountCommand { get; }
    public ICommand LookupCommand { get; }
    public ICommand VoidLineCommand { get; }
    public ICommand UpCommand { get; }
    public ICommand DownCommand { get; }
    public ICommand PayCommand { get; }
    public ICommand PrintQuoteCommand { get; }
    public ICommand ReprintCommand { get; }

    public bool ShowQuotes => BusinessRules.QuotationsEnabled;

    public ICommand ReturnCommand { get; }

    /// <summary>
    /// An empty answer reprints the last sale on this till. Otherwise "#1043" and "1043" both
    /// parse, because a leading # and surrounding spaces are removed. NumberStyles.None then
    /// rejects signs, inner spaces and decimals.
    /// </summary>
    private async Task ReprintAsync()
    {
        var answer = _dialogs.AskText("Reprint", "Receipt number (empty = the last sale on this till)",
            _lastSaleNumber?.ToString(CultureInfo.InvariantCulture), false, "OK");
        if (answer == null)
            return;

        long number;
        if (answer.Length == 0)
        {
            if (_lastSaleNumber is not long last)
            {
                ShowError("Type the receipt number. It is printed on the receipt, e.g. Receipt #1043.");
                return;
            }
            number = last;
        }
        else if (!long.TryParse(answer.TrimStart('#').Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out number))
        {
            ShowError("Type the receipt number, e.g. 1043.");
            return;
        }

        SaleDto sale;
        try
        {
            sale = await _salesApi.GetSaleByNumberAsync(number, default);
        }
        catch (Exception ex)
        {
            ShowError(Describe(ex));
            return;
        }

        // Starts with the two fixed choices. For a sale with returns, each credit note is added.
        // If the credit notes cannot be fetched the whole reprint stops.
        var choices = ReprintChoices.ToList();
        if (sale.Returned > 0)
        {
            try
            {
                foreach (var credit in await _salesApi.GetSaleReturnsAsync(sale.Id, default))
                    choices.Add(new ReprintChoice($"Credit note #{credit.Number}: K {credit.Total:N2}, {credit.ReasonName}", false, credit.Id));
            }
            catch (Exception ex)
            {
                ShowError(Describe(ex));
                return;
            }
        }

        var choice = _dialogs.PickFromList($"Sale #{sale.Number}: K {sale.Total:N2}, {sale.CreatedAt.ToLocalTime():g}", choices, c => c.Text);
        if (choice == null)
            return;

        // A credit-note choice opens a copy of that note and ends the reprint.
        if (choice.CreditId is Guid creditId)
        {
            try
            {
                var credit = await _salesApi.GetReturnAsync(creditId, default);
                _dialogs.PreviewDocument(CreditNoteDocument.Create(_business, credit, PrinterSettings.Load(), true),
                    $"Credit note #{credit.Number} (copy)", $"CreditNote-{credit.Number}-copy.pdf");
                ShowStatus($"Credit note #{credit.Number} opened to print.");
            }
            catch (Exception ex)
            {
                ShowError(Describe(ex));
            }
            return;
        }

        // The receipt copy is built with change 0, since the change given at the time is not
        // stored here.
        if (choice.A4)
            _dialogs.PreviewDocument(InvoiceDocument.Create(_business, sale), $"Invoice #{sale.Number}", $"Invoice-{sale.Number}.pdf");
        else
            _dialogs.PreviewDocument(ReceiptDocument.Create(_business, sale, 0m, PrinterSettings.Load(), true),
                $"Receipt #{sale.Number} (copy)", $"Receipt-{sale.Number}-copy.pdf");
        ShowStatus($"Sale #{sale.Number} opened to print.");
    }

    public ICommand CustomerPaymentCommand { get; }

    public ICommand TodayCommand { get; }

    /// <summary>
    /// A rejected value leaves the stored text as it was but still raises PropertyChanged, so a
    /// bound text box snaps back to the last valid entry. Null is stored as "".
    /// </summary>
    public string InputText
    {
        get => _inputText;
        set
        {
            if (IsValidEntry(value ?? ""))
            {
                SetField(ref _inputText, value ?? "", nameof(InputText));
                return;
            }
            OnPropertyChanged(nameof(InputText));
        }
    }

    /// <summary>
    /// An optional leading dot followed only by ASCII digits. "", ".", "123" and ".123" pass; "1.2"
    /// and "12a" fail.
    /// </summary>
    public static bool IsValidEntry(string text)
        => (text.StartsWith('.') ? text.Substring(1) : text).All(char.IsAsciiDigit);

    /// <summary>
    /// Future dates are clamped to today and the time is dropped. The back-date flags are raised
    /// only when the stored date changes.
    /// </summary>
    public DateTime SaleDate
    {
        get => _saleDate;
        set
        {
            var date = value.Date > DateTime.Today ? DateTime.Today : value.Date;
            if (!SetField(ref _saleDate, date, nameof(SaleDate)))
                return;
            OnPropertyChanged(nameof(IsBackdated));
            OnPropertyChanged(nameof(BackdateNotice));
        }
    }

    public DateTime Today => DateTime.Today;

    public bool IsBackdated => SaleDate < DateTime.Today;

    public string BackdateNotice => IsBackdated ? $"Back-dated sale: {SaleDate:ddd d MMM yyyy}" : "";

    /// <summary>
    /// Refreshes the picture window whenever the selection changes.
    /// </summary>
    public CartLine SelectedLine
    {
        get => _selectedLine;
        set
        {
            if (SetField(ref _selectedLine, value, nameof(SelectedLine)))
                UpdateImageWindow();
        }
    }

    public CustomerOption SelectedCustomer
    {
        get => _selectedCustomer;
        // Null falls back to the walk-in customer, so SelectedCustomer is never null.
        set => SetField(ref _selectedCustomer, value ?? CustomerOption.WalkIn, nameof(SelectedCustomer));
    }

    public string TicketText
    {
        get => _ticketText;
        private set => SetField(ref _ticketText, value, nameof(TicketText));
    }

    public decimal ItemCount => Cart.Sum(l => l.Quantity);

    /// <summary>
    /// Derived as Total − Tax, so line totals include tax. A line total of 116 with tax of 16 gives
    /// a subtotal of 100.
    /// </summary>
    public decimal Subtotal => Total - Tax;

    public decimal Tax => Cart.Sum(l => l.TaxAmount);

    public decimal Total => Cart.Sum(l => l.LineTotal);

    /// <summary>
    /// Warnings from all lines, joined by four spaces. HasStockWarning is true whenever any line
    /// has one.
    /// </summary>
    public string StockWarning => string.Join("    ", Cart.Select(l => l.StockWarning).Where(w => w != null));

    public bool HasStockWarning => StockWarning.Length > 0;

    /// <summary>
    /// Updates CustomerOptions in place instead of replacing it, so a bound list keeps its
    /// selection. Options compare by CustomerOption equality. The bar, parts and scan loads that
    /// follow still run when the customer load fails.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            var customers = await _customersApi.GetCustomersAsync(null, default);
            var selected = SelectedCustomer;
            var wanted = new List<CustomerOption> { CustomerOption.WalkIn };
            wanted.AddRange(customers.Where(c => c.IsActive).Select(c => new CustomerOption(c.Id, c.Name)));

            // Removes options that are no longer wanted, walking backwards so the indexes stay
            // valid. The selected customer is kept even when it is inactive or gone.
            for (var i = CustomerOptions.Count - 1; i >= 0; i--)
            {
                if (!wanted.Contains(CustomerOptions[i]) && CustomerOptions[i] != selected)
                    CustomerOptions.RemoveAt(i);
            }
            // Puts the wanted options in order by inserting or moving them. From [WalkIn, A, B]
            // with A selected and [WalkIn, B, C] wanted: B moves from index 2 to 1, C is inserted
            // at 2, and the result is [WalkIn, B, C, A].
            for (var i = 0; i < wanted.Count; i++)
            {
                var at = CustomerOptions.IndexOf(wanted[i]);
                if (at < 0)
                    CustomerOptions.Insert(Math.Min(i, CustomerOptions.Count), wanted[i]);
                else if (at != i && i < CustomerOptions.Count)
                    CustomerOptions.Move(at, i);
            }

            SelectedCustomer = CustomerOptions.FirstOrDefault(c => c == selected) ?? CustomerOption.WalkIn;
            OnPropertyChanged(nameof(SelectedCustomer));
        }
        catch (Exception ex)
        {
            ShowError("Could not load customers. " + Describe(ex));
        }

        await LoadBarAsync();
        if (UsesBarTill && _barMenu != null)
            await _barMenu.LoadAsync();
        if (UsesPartsTill)
            await PartsCounter.LoadAsync();
        if (UsesScanTill)
            await ScanLane.LoadAsync();
    }

    /// <summary>
    /// Each quoted line is looked up by its SKU and matched on product id. A missing or inactive
    /// product is skipped with an error, and a later one replaces the earlier message. Lines are
    /// added through AddToCart at today's price, then given the quoted quantity and discount
    /// amount.
    /// </summary>
    public async Task LoadQuotationAsync(QuotationDto quotation)
    {
        Cart.Clear();
        ShowStatus($"Loading quotation #{quotation.Number}...");
        try
        {
            foreach (var line in quotation.Lines)
            {
                var found = await _productsApi.GetProductsAsync(line.Sku, default);
                var product = found.FirstOrDefault(p => p.Id == line.ProductId);
                if (product == null || !product.IsActive)
                {
                    ShowError("\"" + line.ProductName + "\" is no longer available and was skipped.");
                }
                else
                {
                    var cartLine = AddToCart(product);
                    if (cartLine != null)
                    {
                        cartLine.Quantity = line.Quantity;
                        cartLine.Discount = line.Discount;
                    }
                }
            }
            // The quoted customer is selected only if still listed, otherwise walk-in. The loaded
            // message shows only when nothing was skipped.
            SelectedCustomer = CustomerOptions.FirstOrDefault(c => c.Id == quotation.CustomerId && c.Id.HasValue) ?? CustomerOption.WalkIn;
            if (!HasError)
                ShowStatus($"Quotation #{quotation.Number} loaded at today's prices.");
        }
        catch (Exception ex)
        {
            ShowError("Could not load the quotation. " + Describe(ex));
        }
    }

    /// <summary>
    /// Ignored while busy or when nothing is typed.
    /// </summary>
    private async Task EnterAsync()
    {
        if (IsBusy)
            return;
        var text = InputText.Trim();
        if (text.Length == 0)
            return;
        await FindAndAddAsync(text, false);
    }

    /// <summary>
    /// The typed entry is cleared before the scan is looked up, so half-typed text does not stay in
    /// the box.
    /// </summary>
    public async Task ScanAsync(string code)
    {
        code = code.Trim();
        if (code.Length == 0)
            return;
        InputText = "";
        await FindAndAddAsync(code, true);
    }

    /// <summary>
    /// Typed text starting with "." is a product number. Any other text is searched and then
    /// narrowed to active products. A scan never uses the dot rule.
    /// </summary>
    private async Task FindAndAddAsync(string text, bool scanned)
    {
        await _entryLock.WaitAsync();
        IsBusy = true;
        try
        {
            if (!scanned && text.StartsWith('.'))
            {
                if (!long.TryParse(text.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                {
                    ShowError("After \".\" type a product number, e.g. .123");
                    return;
                }
                var byNumber = await _productsApi.GetByNumberAsync(number, default);
                if (byNumber == null || !byNumber.IsActive)
                {
                    ShowError($"No active product with number {number}.");
                    return;
                }
                if (AddToCart(byNumber) == null)
                    return;
                InputText = "";
                ShowStatus("Added " + byNumber.Name + ".");
                return;
            }

            var results = (await _productsApi.GetProductsAsync(text, default)).Where(p => p.IsActive).ToList();
            // Exact means the barcode, SKU, part number or OEM number equals the text, ignoring
            // case and the stored value's outer spaces. A scan accepts only exact matches.
            var exact = results.Where(p => Same(p.Barcode, text) || Same(p.Sku, text)
                || Same(p.AutoPart?.PartNumber, text) || Same(p.AutoPart?.OemNumber, text)).ToList();
            if (scanned)
                results = exact;

            // One exact match wins even among many results, and otherwise a single result is
            // taken. For example, "ABC12" matching one SKU among three results is added, while
            // "oil" with five loose results opens the lookup.
            var product = exact.Count == 1 ? exact[0] : results.Count == 1 ? results[0] : null;
            if (product != null)
            {
                if (AddToCart(product) == null)
                    return;
                InputText = "";
                ShowStatus("Added " + product.Name + ".");
                return;
            }

            if (results.Count == 0)
            {
                ShowError(scanned
                    ? "Barcode " + text + " is not on any product. Add it to the product, then scan again."
                    : "Nothing found for \"" + text + "\".");
                // A scan that matches nothing also sounds a warning, since the cashier may not be
                // looking at the screen.
                if (scanned)
                    SystemSounds.Exclamation.Play();
            }
            else
            {
                // Busy is cleared before the lookup dialog so the screen is usable, but _entryLock
                // is held until the dialog closes, so later entries wait for it.
                IsBusy = false;
                await LookupAsync(text, results);
            }
        }
        catch (Exception ex)
        {
            ShowError(Describe(ex));
        }
        finally
        {
            IsBusy = false;
            _entryLock.Release();
        }
    }

    /// <summary>
    /// Given results are shown as they are. With none given, a non-empty search runs first and an
    /// empty one opens a blank lookup.
    /// </summary>
    private async Task LookupAsync(string search, IEnumerable<ProductDto> results = null)
    {
        var lookup = new ProductLookupViewModel(_productsApi, search, results, _images);
        if (results == null && search.Length > 0)
            await lookup.SearchAsync();
        var product = _dialogs.LookupProduct(lookup);
        if (product != null && AddToCart(product) != null)
        {
            InputText = "";
            ShowStatus("Added " + product.Name + ".");
        }
    }

    /// <summary>
    /// Returns null when the options dialog was cancelled. The price is the happy-hour price plus
    /// option extras. An existing line takes the unit only when nothing was picked and it has the
    /// same product and unit price, is not from a tab, and has no note or options. A beer added at
    /// a happy-hour 20 and again later at 25 therefore makes two lines.
    /// </summary>
    private CartLine AddToCart(ProductDto product)
    {
        var picked = AskChoices(product);
        if (picked != null && picked.Cancelled)
            return null;
        TicketText = _takeaway == null ? "New sale" : "Takeaway: " + _takeaway.Name;

        var (price, isHappyHour) = BarPrice(product);
        price += picked?.Extra ?? 0m;
        var line = picked != null
            ? null
            : Cart.FirstOrDefault(l => l.ProductId == product.Id && !l.IsFromTab && l.Note == null && l.ChoiceIds == null && l.UnitPrice == price);
        if (line == null)
        {
            line = new CartLine(product.Id, product.Sku, product.Name, price, product.IsService, product.TaxRate,
                product.MaxDiscountPercent, product.OnHand, product.ReorderLevel)
            {
                ImageVersion = product.ImageVersion,
                Details = ProductImageViewModel.DescribeProduct(product),
                CategoryId = product.CategoryId,
                IsHappyHour = isHappyHour,
                ChoiceIds = picked?.Ids,
                ChoicesText = picked?.Text
            };
            Cart.Add(line);
        }
        else
        {
            line.Quantity += 1;
        }
        SelectedLine = line;
        UpdateImageWindow();
        return line;
    }

    /// <summary>
    /// Read from the business's features, and raised again when they change.
    /// </summary>
    public bool HasPictureWindow => _business.HasFeature("picture-window");

    private void ShowImageWindow()
    {
        if (!HasPictureWindow)
            return;
        _imageViewer ??= new ProductImageViewModel(_images);
        _dialogs.ShowImageWindow(_imageViewer);
        UpdateImageWindow();
    }

    /// <summary>
    /// With open false, only a picture window that is already showing is refreshed; otherwise
    /// nothing happens.
    /// </summary>
    public void ShowProductPhoto(ProductDto product, bool open)
    {
        if (!HasPictureWindow)
            return;
        if (!open && (_imageViewer == null || !_dialogs.IsImageWindowOpen))
            return;
        _imageViewer ??= new ProductImageViewModel(_images);
        if (open)
            _dialogs.ShowImageWindow(_imageViewer);
        _ = _imageViewer.ShowAsync(product.Id, product.Name, product.UnitPrice, product.ImageVersion, ProductImageViewModel.DescribeProduct(product));
    }

    /// <summary>
    /// With no selected line it passes nulls and empty text, so the window is cleared.
    /// </summary>
    private void UpdateImageWindow()
    {
        if (_imageViewer == null || !_dialogs.IsImageWindowOpen)
            return;
        var line = SelectedLine;
        _ = _imageViewer.ShowAsync(line?.ProductId, line?.Name ?? "", line?.UnitPrice, line?.ImageVersion, line?.Details ?? "");
    }

    /// <summary>
    /// Uses the last line when none is selected. Tab, room-hire and job-card lines are refused.
    /// </summary>
    private void Repeat()
    {
        var line = SelectedLine ?? Cart.LastOrDefault();
        if (line == null)
        {
            ShowError("Nothing to repeat.");
            return;
        }
        if (BlockTabLine(line))
            return;
        line.Quantity += 1;
        SelectedLine = line;
    }

    /// <summary>
    /// Uses the last line when none is selected. A quantity of 1 or less is not reduced, because
    /// removing the line is left to Void line.
    /// </summary>
    private void Less()
    {
        var line = SelectedLine ?? Cart.LastOrDefault();
        if (line == null)
        {
            ShowError("Nothing to change.");
            return;
        }
        if (BlockTabLine(line))
            return;
        if (line.Quantity <= 1)
        {
            ShowError("Only one " + line.Name + " left: use Void line to remove it.");
            return;
        }
        line.Quantity -= 1;
        SelectedLine = line;
        ShowStatus("");
    }

    private void EditQuantity()
    {
        var line = SelectedLine;
        if (line == null)
        {
            ShowError("Select the line to change.");
            return;
        }
        if (BlockTabLine(line))
            return;
        // Cancelling the dialog leaves the quantity unchanged.
        var quantity = _dialogs.AskNumber("Quantity", "Quantity for " + line.Name, line.Quantity, true);
        if (!quantity.HasValue)
            return;
        line.Quantity = quantity.Value;
        ShowStatus("");
    }

    /// <summary>
    /// The cap comes from the product, and a missing or zero cap means no discount. The chosen
    /// percent is stored as an amount of the line's gross: 45.50 at 15% is 6.825, rounded to 6.83.
    /// A percent of 0 sets the amount to 0 and removes the discount.
    /// </summary>
    private void ApplyDiscount()
    {
        if (!MayDiscount)
        {
            ShowError("Your position doesn't allow discounts. Ask the manager.");
            return;
        }
        var line = SelectedLine;
        if (line == null)
        {
            ShowError("Select the line to discount.");
            return;
        }
        if (line.MaxDiscountPercent is not decimal maxPercent || maxPercent <= 0)
        {
            ShowError("No discount set for " + line.Name + ".");
            return;
        }
        var percent = _dialogs.AskDiscountPercent(line.Name, maxPercent, line.DiscountPercent);
        if (!percent.HasValue)
            return;
        line.Discount = decimal.Round(line.Gross * percent.Value / 100, 2, MidpointRounding.AwayFromZero);
        ShowStatus(percent.Value == 0 ? "Discount removed." : $"{percent.Value:0.##}% discount on {line.Name}.");
    }

    /// <summary>
    /// Job-card lines are refused, but tab lines can be voided. Selection stays at the same
    /// position or moves to the new last line: voiding the third of three lines selects the second.
    /// </summary>
    private void VoidLine()
    {
        if (SelectedLine == null)
        {
            ShowError("Select the line to void.");
            return;
        }
        if (BlockJobLine(SelectedLine))
            return;
        var index = Cart.IndexOf(SelectedLine);
        Cart.Remove(SelectedLine);
        SelectedLine = Cart.Count == 0 ? null : Cart[Math.Min(index, Cart.Count - 1)];
    }

    /// <summary>
    /// Asks first. An empty till needs no confirmation and nothing happens.
    /// </summary>
    private void CancelSale()
    {
        if (Cart.Count == 0)
            return;
        if (_dialogs.Confirm("Cancel this sale and clear all items?", "Cancel sale"))
            ClearSale();
    }

    /// <summary>
    /// With no selection, Down picks the first line (−1 + 1 = 0) and Up picks the last (Count − 1).
    /// Clamp keeps moves at either end in range.
    /// </summary>
    private void MoveSelection(int step)
    {
        if (Cart.Count == 0)
            return;
        var index = SelectedLine == null ? (step > 0 ? -1 : Cart.Count) : Cart.IndexOf(SelectedLine);
        SelectedLine = Cart[Math.Clamp(index + step, 0, Cart.Count - 1)];
    }

    public MobileMoneyApiClient MobileMoney { get; init; }

    public PharmacyApiClient Pharmacy { get; init; }

    /// <summary>
    /// Without a client the result is null. Results are reused for two minutes. After a failed
    /// fetch the last result, possibly null, is returned and the time is not updated, so the next
    /// call tries again.
    /// </summary>
    private async Task<MobileMoneyAvailabilityDto> MobileMoneyAsync()
    {
        if (MobileMoney == null)
            return null;
        if (_mobileMoney != null && DateTime.Now - _mobileMoneyAt < TimeSpan.FromMinutes(2))
            return _mobileMoney;
        try
        {
            _mobileMoney = await MobileMoney.GetAvailabilityAsync(default);
            _mobileMoneyAt = DateTime.Now;
        }
        catch
        {
        }
        return _mobileMoney;
    }

    /// <summary>
    /// The cart and the sale state are copied before the dialog, because ClearSale wipes them once
    /// the sale is made.
    /// </summary>
    private async Task PayAsync()
    {
        if (Cart.Count == 0)
        {
            ShowError("Add at least one item.");
            return;
        }

        var change = 0m;
        var sold = Cart.ToList();
        var payingTab = _payingTab;
        var jobCard = _jobCard;
        var carNote = CarNote();
        var credit = _exchangeCredit;
        // The exchange credit is capped at the total. A credit of 50 on a 30 sale is applied as
        // 30, and the remaining 20 is paid out in cash after the sale.
        var exchange = credit == null
            ? null
            : credit with { Amount = Math.Min(credit.Amount, Total), Tendered = Math.Min(credit.Amount, Total) };

        var alreadyPaid = new List<PendingPayment>();
        var paid = AlreadyPaid;
        if (paid != null)
            alreadyPaid.AddRange(paid);
        if (exchange != null)
            alreadyPaid.Add(exchange);

        PrescriptionDto prescription = null;
        // When a pharmacy client is set, the distinct products are checked. If any need a
        // prescription the details must be entered, and cancelling or a failed check stops the
        // payment.
        if (Pharmacy != null)
        {
            List<string> prescriptionOnly;
            try
            {
                prescriptionOnly = await Pharmacy.PrescriptionOnlyAsync(sold.Select(l => l.ProductId).Distinct().ToList(), default);
            }
            catch (Exception ex)
            {
                ShowError("Could not check for prescription medicine. " + Describe(ex));
                return;
            }
            if (prescriptionOnly.Count > 0)
            {
                prescription = _dialogs.AskPrescription(prescriptionOnly);
                if (prescription == null)
                    return;
            }
        }

        var mobileMoney = await MobileMoneyAsync();
        // The dialog calls this delegate to create the sale. Tab lines send no options or notes,
        // because those are already on the tab. Room-hire lines send their flag and unit price,
        // and job-card lines send their id.
        var payment = new PaymentViewModel(Total, CustomerOptions, SelectedCustomer,
            (customerId, payments) => _salesApi.CreateSaleAsync(new CreateSaleDto(
                customerId,
                payingTab == null ? carNote : $"Tab {payingTab.Number}: {payingTab.Title}",
                sold.Select(l => new SaleLineDto(
                    l.ProductId,
                    l.Quantity,
                    l.Discount,
                    l.TabLineId,
                    HappyHourFlag(l),
                    l.IsRoomCharge ? true : null,
                    l.IsRoomCharge ? l.UnitPrice : null,
                    l.JobCardLineId,
                    l.IsFromTab ? null : l.ChoiceIds,
                    l.IsFromTab ? null : l.Note)).ToList(),
                payments,
                SaleDateToSend(),
                payingTab?.Id,
                jobCard?.Id,
                prescription,
                payingTab == null ? _takeaway : null), default),
            alreadyPaid.Count == 0 ? null : alreadyPaid)
        {
            // The mobile-money client is offered only when the cached availability says it is
            // enabled. Test and practice modes default to false.
            MobileMoney = mobileMoney?.Enabled == true ? MobileMoney : null,
            MobileMoneyIsTest = mobileMoney?.IsTestMode ?? false,
            MobileMoneyIsPractice = mobileMoney?.IsPractice ?? false
        };
        // Change is captured when the dialog completes, because it is only known there.
        payment.Completed += _ => change = payment.Change;

        // A null result means no sale was made, and the cart is left as it was.
        var sale = _dialogs.ShowPayment(payment);
        if (sale == null)
            return;

        // The takeaway is kept before ClearSale because AfterSaleBar still needs it for the
        // kitchen ticket.
        var takeaway = _takeaway;
        ClearSale();
        TicketText = $"Last sale #{sale.Number}";
        _lastSaleNumber = sale.Number;
        ShowStatus($"Sale #{sale.Number} completed."
            + (change > 0 ? $" Change: K {change:N2}." : "")
            + (sale.Balance > 0 ? $" On account: K {sale.Balance:N2}." : ""));

        if (exchange != null)
        {
            var fullCredit = _exchangeCredit;
            // The credit is cleared only when the sale shows a payment with the exchange
            // reference; otherwise it stays for the next sale.
            if (fullCredit != null && sale.Payments.Any(p => p.Reference == exchange.Reference))
            {
                _exchangeCredit = null;
                var rest = fullCredit.Amount - exchange.Amount;
                if (rest > 0)
                    ShowStatus(StatusMessage + $" Exchange: give the customer K {rest:N2} in cash, the rest of their credit.");
            }
        }

        // Kitchen tickets and the cash drawer come first, so the drawer does not wait on the ZRA
        // check. The receipt prints with the refreshed sale.
        AfterSaleBar(sale, sold, takeaway);
        OpenDrawerIfCash(sale);
        sale = await WaitForZraAsync(sale);
        PrintOrPreview(ReceiptDocument.Create(_business, sale, change, null, false), $"Receipt #{sale.Number}", $"Receipt-{sale.Number}.pdf");
    }

    /// <summary>
    /// Polls up to eight times at half-second intervals, about four seconds, while the fiscal
    /// status is "Pending". The first fetch that fails stops polling and keeps the last sale. A
    /// sale with no fiscal data is returned unchanged.
    /// </summary>
    private async Task<SaleDto> WaitForZraAsync(SaleDto sale)
    {
        var fiscal = sale.Fiscal;
        if (fiscal == null || fiscal.Status != "Pending")
            return sale;
        for (var i = 0; i < 8; i++)
        {
            await Task.Delay(500);
            try
            {
                var fresh = await _salesApi.GetSaleAsync(sale.Id, default);
                fiscal = fresh.Fiscal;
                if (fiscal == null || fiscal.Status != "Pending")
                    return fresh;
                sale = fresh;
            }
            catch
            {
                break;
            }
        }
        ShowStatus(StatusMessage + " Not yet confirmed by ZRA: reprint the receipt later for ZRA's number.");
        return sale;
    }

    /// <summary>
    /// Accepts "#1043" or "1043". The sale is fetched by number, then its returnable lines. A sale
    /// with nothing left to return is refused before the return dialog opens.
    /// </summary>
    private async Task ReturnAsync()
    {
        var answer = _dialogs.AskText("Return", "Receipt number of the sale (printed on the receipt, e.g. Receipt #1043)", null, true, "Find sale");
        if (answer == null)
            return;
        if (!long.TryParse(answer.TrimStart('#').Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var number))
        {
            ShowError("Type the receipt number, e.g. 1043.");
            return;
        }

        ReturnableSaleDto returnable;
        try
        {
            var sale = await _salesApi.GetSaleByNumberAsync(number, default);
            returnable = await _salesApi.GetReturnableAsync(sale.Id, default);
        }
        catch (Exception ex)
        {
            ShowError(Describe(ex));
            return;
        }

        if (returnable.Lines.All(l => l.Remaining <= 0))
        {
            ShowError($"Everything on sale #{number} has already come back.");
            return;
        }

        if (_dialogs.ShowReturn(new ReturnViewModel(_salesApi, returnable)) is not { } done)
            return;
        var (credit, isExchange) = done;

        // Refunds by any method except "Account" count as money going back to the customer.
        var refunded = credit.Refunds.Where(r => r.Method != "Account").Sum(r => r.Amount);
        // In an exchange that money becomes a cash prepayment for the next sale instead of leaving
        // the drawer, so the drawer is not opened.
        if (isExchange && refunded > 0)
        {
            _exchangeCredit = new PendingPayment("Cash", refunded, $"Exchange, credit note {credit.Number}", refunded, false, null);
            ShowStatus($"Credit note #{credit.Number}: K {refunded:N2} goes towards the new goods. Add them and press PAY.");
        }
        else
        {
            ShowStatus($"Credit note #{credit.Number} done."
                + (refunded > 0 ? $" Give back K {refunded:N2}." : "")
                + (credit.OffAccount > 0 ? $" K {credit.OffAccount:N2} taken off what they owe." : ""));
            if (credit.Refunds.Any(r => r.Method == "Cash"))
                OpenCashDrawer();
        }

        // The credit note is checked with ZRA the same way as a sale before it prints.
        credit = await WaitForZraAsync(credit);
        PrintOrPreview(CreditNoteDocument.Create(_business, credit, PrinterSettings.Load(), false),
            $"Credit note #{credit.Number}", $"CreditNote-{credit.Number}.pdf");
    }

    private async Task<ReturnDto> WaitForZraAsync(ReturnDto credit)
    {
        var fiscal = credit.Fiscal;
        if (fiscal == null || fiscal.Status != "Pending")
            return credit;
        for (var i = 0; i < 8; i++)
        {
            await Task.Delay(500);
            try
            {
                var fresh = await _salesApi.GetReturnAsync(credit.Id, default);
                fiscal = fresh.Fiscal;
                if (fiscal == null || fiscal.Status != "Pending")
                    return fresh;
                credit = fresh;
            }
            catch
            {
                break;
            }
        }
        ShowStatus(StatusMessage + " Not yet confirmed by ZRA: reprint the credit note later for ZRA's number.");
        return credit;
    }

    /// <summary>
    /// Does nothing unless drawer opening is on and a receipt printer is named. A failure is added
    /// after the current status as an error.
    /// </summary>
    private void OpenCashDrawer()
    {
        var printers = PrinterSettings.Load();
        if (!printers.OpenDrawerOnCash || string.IsNullOrWhiteSpace(printers.ReceiptPrinter))
            return;
        var failure = CashDrawer.Open(printers.ReceiptPrinter);
        if (failure != null)
            ShowError(StatusMessage + " The cash drawer did not open: " + failure);
    }

    /// <summary>
    /// Opens only when some payment method is "Cash", in any letter case.
    /// </summary>
    private void OpenDrawerIfCash(SaleDto sale)
    {
        var printers = PrinterSettings.Load();
        if (!printers.OpenDrawerOnCash || string.IsNullOrWhiteSpace(printers.ReceiptPrinter))
            return;
        if (!sale.Payments.Any(p => string.Equals(p.Method, "Cash", StringComparison.OrdinalIgnoreCase)))
            return;
        var failure = CashDrawer.Open(printers.ReceiptPrinter);
        if (failure != null)
            ShowError(StatusMessage + " The cash drawer did not open: " + failure);
    }

    /// <summary>
    /// Prints straight to the receipt printer when auto-print is on and a printer is named. On
    /// success the preview is skipped. When printing fails, or auto-print is off, the document is
    /// previewed instead.
    /// </summary>
    private void PrintOrPreview(IDocument document, string title, string fileName)
    {
        var printers = PrinterSettings.Load();
        if (printers.AutoPrintReceipt && !string.IsNullOrWhiteSpace(printers.ReceiptPrinter))
        {
            var failure = DocumentPrinter.PrintTo(document, printers.ReceiptPrinter, title);
            if (failure == null)
            {
                ShowStatus(StatusMessage + " Receipt printed.");
                return;
            }
            ShowError(StatusMessage + " The receipt did not print: " + failure);
        }
        _dialogs.PreviewDocument(document, title, fileName);
    }

    /// <summary>
    /// Opens the account payment dialog for the selected customer. The file name turns spaces in
    /// the payer's name into hyphens and adds the payment's local time as
    /// year-month-day-hourminute.
    /// </summary>
    private async Task ReceiveCustomerPaymentAsync()
    {
        if (_dialogs.ShowAccountPayment(AccountPaymentViewModel.ForCustomer(_customersApi, SelectedCustomer.Id)) is not { } outcome)
            return;
        var (result, change) = outcome;
        ShowStatus($"Received {PaymentMethods.DisplayName(result.Method)} K {result.Amount:N2} from {result.PartyName}."
            + (change > 0 ? $" Change: K {change:N2}." : "")
            + $" Still owes K {result.BalanceAfter:N2}.");
        PrintOrPreview(PaymentReceiptDocument.Create(_business, result, change, null), "Payment - " + result.PartyName,
            $"Payment-{result.PartyName.Replace(' ', '-')}-{result.At.ToLocalTime():yyyy-MM-dd-HHmm}.pdf");
        await Task.CompletedTask;
    }

    /// <summary>
    /// The customer id is sent only when the name in the dialog still equals the selected
    /// customer's name; an edited name makes the quote a one-off without a customer. The cart stays
    /// in the till afterwards.
    /// </summary>
    private async Task PrintQuoteAsync()
    {
        if (IsBusy)
            return;
        if (Cart.Count == 0)
        {
            ShowError("Add items to quote.");
            return;
        }
        var details = _dialogs.AskQuoteDetails(SelectedCustomer.Id.HasValue ? SelectedCustomer.Name : null);
        if (details == null)
            return;

        IsBusy = true;
        try
        {
            var customerId = SelectedCustomer.Id.HasValue && details.Name == SelectedCustomer.Name ? SelectedCustomer.Id : null;
            var quotation = await _quotationsApi.CreateAsync(new CreateQuotationDto(customerId, details.Name, details.Address, details.Phone, null, 14,
                Cart.Select(l => new QuotationLineDto(l.ProductId, l.Quantity, l.Discount)).ToList()), default);
            TicketText = $"Quotation #{quotation.Number}";
            ShowStatus($"Quotation #{quotation.Number} saved. The items are still in the till.");
            _dialogs.PreviewDocument(QuotationDocument.Create(_business, quotation, null), $"Quotation #{quotation.Number}", $"Quotation-{quotation.Number}.pdf");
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
    /// Empties the cart and resets the customer, bar and job-card state. SaleDate and the exchange
    /// credit are left as they are.
    /// </summary>
    private void ClearSale()
    {
        Cart.Clear();
        SelectedLine = null;
        InputText = "";
        SelectedCustomer = CustomerOption.WalkIn;
        ResetBar();
        _jobCard = null;
        _partsCounter?.ClearCar();
        ShowStatus("");
    }

    /// <summary>
    /// Null for today. A back-dated sale keeps the chosen date with the current time of day; a date
    /// three days back paid at 14:05 is sent as that date at 14:05, local time.
    /// </summary>
    private DateTimeOffset? SaleDateToSend()
    {
        if (!IsBackdated)
            return null;
        return new DateTimeOffset(DateTime.SpecifyKind(SaleDate + DateTime.Now.TimeOfDay, DateTimeKind.Local));
    }

    /// <summary>
    /// Only the stored value is trimmed. The callers already trimmed the typed or scanned text.
    /// </summary>
    private static bool Same(string a, string b)
        => a != null && string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Hooks added lines and unhooks removed ones, so edits inside a line also update the totals.
    /// </summary>
    private void OnCartChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (CartLine line in e.OldItems ?? Array.Empty<CartLine>())
            line.PropertyChanged -= OnLineChanged;
        foreach (CartLine line in e.NewItems ?? Array.Empty<CartLine>())
            line.PropertyChanged += OnLineChanged;
        RaiseTotals();
    }

    private void OnLineChanged(object sender, PropertyChangedEventArgs e) => RaiseTotals();

    private void RaiseTotals()
    {
        OnPropertyChanged(nameof(ItemCount));
        OnPropertyChanged(nameof(Subtotal));
        OnPropertyChanged(nameof(Tax));
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(StockWarning));
        OnPropertyChanged(nameof(HasStockWarning));
    }

    public ICommand HoldCommand => _holdCommand ??= new RelayCommand(_ => HoldCurrent());

    public ICommand HeldCommand => _heldCommand ??= new RelayCommand(_ => ShowHeld());

    /// <summary>
    /// Held sales are kept per business and shop, so each shop sees only its own.
    /// </summary>
    private string HoldWhere => _business.Name + "|" + _business.ShopName;

    public int HeldCount => HeldSales.For(HoldWhere).Count;

    public string HeldText => HeldCount != 0 ? $"Held ({HeldCount})" : "Held";

    public bool HasOldHeld => HeldSales.For(HoldWhere).Any(h => h.IsOld);

    private void RaiseHeld()
    {
        OnPropertyChanged(nameof(HeldCount));
        OnPropertyChanged(nameof(HeldText));
        OnPropertyChanged(nameof(HasOldHeld));
    }

    /// <summary>
    /// Returns whether the sale was put aside, so ShowHeld can stop when holding fails. Tab
    /// payments and job cards are refused because each already waits elsewhere. Each line's prices,
    /// stock figures, options and note are copied, with the car plate on the parts layout.
    /// </summary>
    private bool HoldCurrent()
    {
        if (Cart.Count == 0)
        {
            ShowError("Nothing to hold: the till is empty.");
            return false;
        }
        if (Cart.Any(l => l.IsFromTab || l.IsRoomCharge))
        {
            ShowError("The till is paying a tab: it waits on the tab already. Press PAY, or Cancel.");
            return false;
        }
        if (_jobCard != null)
        {
            ShowError($"This is job card {_jobCard.Number}: it waits on Job cards. Press Cancel and invoice it later.");
            return false;
        }

        var customer = SelectedCustomer;
        var plate = UsesPartsTill ? _partsCounter?.PlateForSale : null;
        var held = new HeldSale(Guid.NewGuid(), HoldWhere, DateTimeOffset.Now, customer.Id,
            customer.Id.HasValue ? customer.Name : null, plate, Total,
            Cart.Select(l => new HeldLine(l.ProductId, l.Sku, l.Name, l.UnitPrice, l.IsService, l.TaxRate, l.MaxDiscountPercent,
                l.OnHand, l.ReorderLevel, l.Quantity, l.Discount, l.Note, l.CategoryId, l.IsHappyHour, l.ImageVersion, l.Details,
                l.ChoiceIds, l.ChoicesText)).ToList());
        try
        {
            HeldSales.Add(held);
        }
        catch (Exception ex)
        {
            ShowError("Could not hold the sale: " + ex.Message);
            return false;
        }

        ClearSale();
        TicketText = "New sale";
        RaiseHeld();
        ShowStatus($"Sale on hold ({held.CustomerName ?? "walk-in"}, K {held.Total:N2}). Press Held (F5) to bring it back.");
        return true;
    }

    /// <summary>
    /// When the till has items, the cashier confirms and they are held first. If holding fails
    /// nothing is restored.
    /// </summary>
    private void ShowHeld()
    {
        var held = HeldSales.For(HoldWhere);
        if (held.Count == 0)
        {
            ShowStatus("No sales on hold. Press Hold (F4) to put a sale aside.");
            return;
        }
        var chosen = _dialogs.PickFromList("Sales on hold: choose one to bring back", held, h => h.Text);
        if (chosen == null)
            return;
        if (Cart.Count > 0)
        {
            if (!_dialogs.Confirm("The till has items. Put them on hold and bring back the chosen sale?", "Sales on hold"))
                return;
            if (!HoldCurrent())
                return;
        }
        Restore(chosen);
    }

    /// <summary>
    /// Lines are rebuilt from the stored values, so held prices are kept. The customer is restored
    /// only if still listed. On the parts layout the plate is searched again. The held entry is
    /// removed after it is restored.
    /// </summary>
    private void Restore(HeldSale held)
    {
        ClearSale();
        foreach (var heldLine in held.Lines)
        {
            var line = new CartLine(heldLine.ProductId, heldLine.Sku, heldLine.Name, heldLine.UnitPrice, heldLine.IsService,
                heldLine.TaxRate, heldLine.MaxDiscountPercent, heldLine.OnHand, heldLine.ReorderLevel)
            {
                CategoryId = heldLine.CategoryId,
                IsHappyHour = heldLine.IsHappyHour,
                ImageVersion = heldLine.ImageVersion,
                Details = heldLine.Details ?? "",
                ChoiceIds = heldLine.ChoiceIds,
                ChoicesText = heldLine.ChoicesText
            };
            line.Quantity = heldLine.Quantity;
            line.Discount = heldLine.Discount;
            line.Note = heldLine.Note;
            Cart.Add(line);
        }

        if (held.CustomerId is Guid customerId)
            SelectCustomer(customerId);
        var plate = held.Plate;
        if (!string.IsNullOrEmpty(plate) && UsesPartsTill)
        {
            PartsCounter.Plate = plate;
            PartsCounter.FindPlateCommand.Execute(null);
        }
        HeldSales.Remove(held.Id);
        SelectedLine = Cart.LastOrDefault();
        TicketText = "Sale brought back";
        RaiseHeld();
        ShowStatus($"Brought back: {held.CustomerName ?? "walk-in"}, K {Total:N2}. Add more, or press PAY.");
    }

    /// <summary>
    /// Created on first use with whatever _autoShopApi holds then, so EnableAutoShop must come
    /// before the first read.
    /// </summary>
    public PartsCounterViewModel PartsCounter
        => _partsCounter ??= new PartsCounterViewModel(this, _productsApi, _images, _autoShopApi);

    public bool IsAutoShop => _business.BusinessType == "AutoShop";

    /// <summary>
    /// Requires an auto-shop business and the "PartsCounter" layout. The settings are reloaded on
    /// each read.
    /// </summary>
    public bool UsesPartsTill => IsAutoShop && TillSettings.Load().EffectiveLayout == "PartsCounter";

    public void EnableAutoShop(AutoShopApiClient api)
    {
        _autoShopApi = api;
    }

    /// <summary>
    /// Only auto-shop businesses listen for layout changes, loading the parts counter when its
    /// layout is chosen.
    /// </summary>
    private void InitPartsCounter()
    {
        if (!IsAutoShop)
            return;
        TillSettings.Changed += () =>
        {
            OnPropertyChanged(nameof(UsesPartsTill));
            if (UsesPartsTill)
                _ = PartsCounter.LoadAsync();
        };
    }

    internal void SelectCustomer(Guid customerId)
    {
        // An id that is not among the options leaves the selection as it is.
        var customer = CustomerOptions.FirstOrDefault(c => c.Id == customerId);
        if (customer != null)
            SelectedCustomer = customer;
    }

    /// <summary>
    /// The sale note names the car only on the parts layout, with a plate and no job card.
    /// </summary>
    private string CarNote()
    {
        if (_jobCard == null && UsesPartsTill && _partsCounter?.PlateForSale is string plate)
            return "Car " + plate;
        return null;
    }

    /// <summary>
    /// Only lines that carry a JobCardLineId are refused, with a message.
    /// </summary>
    private bool BlockJobLine(CartLine line)
    {
        if (line == null || !line.JobCardLineId.HasValue)
            return false;
        ShowError("Job card lines are invoiced as agreed. Change them on Job cards, then press Invoice and pay again.");
        return true;
    }

    /// <summary>
    /// Asks before clearing a non-empty till, then clears it with ClearSale so no earlier job or
    /// tab state remains. All products are fetched once for tax, discount cap and stock.
    /// </summary>
    public async Task LoadJobCardAsync(JobCardDto job)
    {
        if (Cart.Count > 0 && !_dialogs.Confirm("The till has items. Clear them and load the job card?", "Invoice job card"))
            return;
        ClearSale();
        ShowStatus($"Loading job card {job.Number}...");
        try
        {
            var products = (await _productsApi.GetProductsAsync(null, default)).ToDictionary(p => p.Id);
            foreach (var jobLine in job.Lines)
            {
                products.TryGetValue(jobLine.ProductId, out var product);
                var isLabour = jobLine.Kind == "Labour";
                // A labour line whose description differs from the product's name is marked.
                // "Brake fitting" on a product named "Labour" becomes "Brake fitting (labour)".
                var name = isLabour && product != null && !string.Equals(jobLine.Description, product.Name, StringComparison.OrdinalIgnoreCase)
                    ? jobLine.Description + " (labour)"
                    : jobLine.Description;
                // Job-card prices are used. When the product is missing, a labour line counts as a
                // service and stock is taken as 0.
                Cart.Add(new CartLine(jobLine.ProductId, jobLine.Sku, name, jobLine.UnitPrice, product?.IsService ?? isLabour,
                        product?.TaxRate ?? 0m, product?.MaxDiscountPercent, product?.OnHand ?? 0m, product?.ReorderLevel)
                    {
                        JobCardLineId = jobLine.Id,
                        CategoryId = product?.CategoryId,
                        ImageVersion = product?.ImageVersion
                    }.WithQuantity(jobLine.Quantity));
            }

            _jobCard = job;
            // An open deposit is given to the payment dialog as already paid, with "Cash" when no
            // method is recorded.
            if (job.DepositOpen)
                _deposit = new PendingPayment(job.DepositMethod ?? "Cash", job.Deposit, job.DepositReference, job.Deposit, true, null);
            SelectedCustomer = CustomerOptions.FirstOrDefault(c => c.Id.HasValue && c.Id == job.CustomerId) ?? CustomerOption.WalkIn;
            SelectedLine = Cart.FirstOrDefault();
            TicketText = $"Job card {job.Number}" + (job.Plate == null ? "" : ", " + job.Plate);
            ShowStatus($"Job card {job.Number}: K {Total:N2}"
                + (job.DepositOpen ? $", deposit K {job.Deposit:N2} already paid" : "")
                + ". Press PAY.");
        }
        catch (Exception ex)
        {
            // On a failure the cart, the job card and the deposit are all cleared.
            Cart.Clear();
            _jobCard = null;
            _deposit = null;
            ShowError("Could not load the job card. " + Describe(ex));
        }
    }

    /// <summary>
    /// Created on first use and then reused for the scan layout.
    /// </summary>
    public ScanLaneViewModel ScanLane => _scanLane ??= new ScanLaneViewModel(this, _productsApi);

    public bool IsSupermarket => BusinessTypes.IsRetail(_business.BusinessType);

    public string BusinessType => _business.BusinessType;

    /// <summary>
    /// Requires a retail business and the "ScanLane" layout, reading TillSettings on each access.
    /// </summary>
    public bool UsesScanTill => IsSupermarket && TillSettings.Load().EffectiveLayout == "ScanLane";

    private void InitScanLane()
    {
        if (!IsSupermarket)
            return;
        TillSettings.Changed += () =>
        {
            OnPropertyChanged(nameof(UsesScanTill));
            if (UsesScanTill)
                _ = ScanLane.LoadAsync();
        };
    }

    /// <summary>
    /// Lets the scan lane report to the till's status line, as an error or as plain status.
    /// </summary>
    internal void ScanMessage(string message, bool error)
    {
        if (error)
        {
            ShowError(message);
            return;
        }
        ShowStatus(message);
    }

    /// <summary>
    /// The fixed reprint choices. ReprintAsync copies them into a new list and adds one entry per
    /// credit note, so this list itself never changes.
    /// </summary>
    private static readonly IReadOnlyList<ReprintChoice> ReprintChoices =
    [
        new ReprintChoice("Receipt (copy)", false),
        new ReprintChoice("A4 invoice", true)
    ];

    /// <summary>What the "choose options" dialog returned. Cancelled means the cashier backed
    /// out and the product should not be added.</summary>
    private sealed record PickedChoices(bool Cancelled, IReadOnlyList<Guid> Ids, string Text, decimal Extra);

    /// <summary>A "print or preview" choice that carries the thing to open: a receipt copy or
    /// an A4 invoice, or for a sale with returns one of its credit notes.</summary>
    private sealed record ReprintChoice(string Text, bool A4, Guid? CreditId = null);
}
