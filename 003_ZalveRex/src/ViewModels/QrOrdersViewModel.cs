/*
 * Runs the staff board for orders that customers place by scanning table QR cards, along with the
 * settings, promos, menu banner, DJ requests, performer tips, rewards and money handovers shown
 * next to it. Start starts a 5-second timer and launches independent loads that do not wait for
 * each other. Each tick runs a quiet LoadAsync, which refills the order columns and also refreshes
 * the handovers, the banner (once, for admins) and the DJ queue. Server answers are copied into
 * properties and observable collections through Apply, ShowDj, ShowPromos and similar methods.
 * While that copying runs, the _settingsLoaded, _tipsLoaded and _djLoaded flags are lowered so the
 * setters don't post the same values back as saves.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Media;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// The place's banner for the customer menu: a photo of the bar, owner only.
/// JPEG end to end, resized and squeezed here so the menu opens fast on a bad network.
/// </summary>
public sealed partial class QrOrdersViewModel
{
    /// <summary>Wide enough to stay sharp on a phone; the encoded photo is squeezed
    /// under the byte cap.</summary>
    private const int BannerWidth = 1280;
    /// <summary>
    /// MakeSmall stops lowering the JPEG quality once the encoded bytes are at or under this cap.
    /// At its lowest quality step it returns whatever size results, so the cap is a target, not a
    /// limit the upload is held to.
    /// </summary>
    private const int BannerMaxBytes = 593_920;
    /// <summary>
    /// Set before the fetch is awaited, so a refresh that arrives mid-fetch returns at once. The
    /// catch in LoadBannerOnceAsync resets it, so a later refresh tries again.
    /// </summary>
    private bool _bannerLoaded;
    private System.Windows.Media.ImageSource? _bannerPreview;
    private System.Windows.Input.ICommand? _chooseBannerCommand;
    private System.Windows.Input.ICommand? _removeBannerCommand;

    /// <summary>
    /// The setter also raises HasBanner and NoBanner, because both are computed from this value and
    /// would otherwise stay stale in the bindings.
    /// </summary>
    public System.Windows.Media.ImageSource? BannerPreview
    {
        get => _bannerPreview;
        private set
        {
            _bannerPreview = value;
            OnPropertyChanged(nameof(BannerPreview));
            OnPropertyChanged(nameof(HasBanner));
            OnPropertyChanged(nameof(NoBanner));
        }
    }

    public bool HasBanner => BannerPreview is not null;
    public bool NoBanner => BannerPreview is null;

    /// <summary>
    /// Created on first read and cached in the field, so every binding gets the same command
    /// instance.
    /// </summary>
    public System.Windows.Input.ICommand ChooseBannerCommand
        => _chooseBannerCommand ??= new RelayCommand(async _ => await ChooseBannerAsync());

    public System.Windows.Input.ICommand RemoveBannerCommand
        => _removeBannerCommand ??= new RelayCommand(async _ => await RemoveBannerAsync());

    private async Task LoadBannerOnceAsync()
    {
        if (_bannerLoaded) return;   // fetched once, not on every refresh
        _bannerLoaded = true;
        // An empty or null answer becomes a null preview through ToImage, so the tab shows no
        // banner instead of failing.
        try { BannerPreview = ToImage(await _api.GetQrBannerAsync()); }
        catch { _bannerLoaded = false; } // nothing set yet: leave the tab in "Add a photo"
    }

    /// <summary>
    /// Reads and shrinks the picked file first, then uploads it. The preview changes only after the
    /// server accepted the upload, so a failed save leaves the previous photo showing. A file that
    /// can't be decoded and an upload that fails get separate messages.
    /// </summary>
    private async Task ChooseBannerAsync()
    {
        var path = _dialogs.PickImageFile("Choose a photo of the bar for the top of the menu");
        // Null means the file dialog was cancelled; nothing changes.
        if (path is null) return;
        byte[] small;
        try
        {
            small = MakeSmall(await File.ReadAllBytesAsync(path));
        }
        catch (Exception)
        {
            ShowError("That file couldn't be read as a picture. Choose a JPEG or PNG photo.");
            return;
        }
        try
        {
            await _api.SaveQrBannerAsync(small);
            BannerPreview = ToImage(small);
            ShowStatus("The photo is on the menu: customers see it at the top within a minute.");
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private async Task RemoveBannerAsync()
    {
        try
        {
            await _api.RemoveQrBannerAsync();
            BannerPreview = null;
            ShowStatus("Photo removed: the menu shows the dancers again.");
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    /// <summary>
    /// Shrink to the width that matters, then step the JPEG quality down until the
    /// bytes fit.
    /// </summary>
    private static byte[] MakeSmall(byte[] original)
    {
        // OnLoad makes the decoder read the whole image while the stream is still open. Only
        // Frames[0] is used, so a file with several frames keeps just its first picture.
        using var source = new MemoryStream(original);
        var frame = BitmapDecoder.Create(source,
                BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        // The scale is capped at 1, so smaller photos are not enlarged. Example: a 4000 px wide
        // photo gives 1280 / 4000 = 0.32, producing a 1280 px wide image with the height scaled by
        // the same factor. An 800 px photo keeps scale 1 and is only re-encoded.
        var scale = Math.Min(1.0, (double)BannerWidth / frame.PixelWidth);
        System.Windows.Media.Imaging.BitmapSource shaped = scale < 1
            ? new TransformedBitmap(frame, new ScaleTransform(scale, scale))
            : frame;
        // Quality goes 85, 75, 65, 55, 45, so there are at most five encodings. The loop has no
        // condition of its own; the return below ends it at the latest when quality reaches 45.
        for (var quality = 85; ; quality -= 10)
        {
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(shaped));
            using var buffer = new MemoryStream();
            encoder.Save(buffer);
            // Returns the first encoding that fits the cap. At quality 45 it returns regardless of
            // size.
            if (buffer.Length <= BannerMaxBytes || quality <= 45) return buffer.ToArray();
        }
    }

    private static System.Windows.Media.ImageSource? ToImage(byte[] bytes)
    {
        // Null or zero-length input gives a null image, which BannerPreview treats as having no
        // banner.
        if (bytes is null || bytes.Length == 0) return null;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;       // read now, the stream can go
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();                                     // usable from any thread
        return image;
    }

}

public sealed partial class QrOrdersViewModel : ViewModelBase
{
    private readonly BarApiClient _api;
    private readonly IDialogService _dialogs;
    private readonly string _businessName;
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so the quiet LoadAsync it triggers can touch
    /// the bound collections directly. It does nothing until Start runs.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Ids seen in the previous refresh. It is null until the first refresh finishes, so orders
    /// already pending when the board opens don't ring as new.
    /// </summary>
    private HashSet<Guid>? _known;
    /// <summary>
    /// Time of the last sound. It starts at the default value, so the first ring for an overdue
    /// order is not held back by the 30-second gap.
    /// </summary>
    private DateTimeOffset _lastBeep;
    /// <summary>
    /// The last shop state from the server. LocationText and HasLocation read it.
    /// </summary>
    private QrShopDto? _shop;
    private bool _orderingOpen;
    private bool _blockWithoutLocation;
    private int _radius = 200;
    private string _coordinates = "";
    /// <summary>
    /// Lowered while Apply or LoadAsync copy server values into OrderingOpen, BlockWithoutLocation
    /// and RadiusMeters. This way those setters save only when the user changes a value.
    /// </summary>
    private bool _settingsLoaded;

    public QrOrdersViewModel(BarApiClient api, IDialogService dialogs,
        bool isAdmin, string businessName)
    {
        _api = api;
        _dialogs = dialogs;
        _businessName = businessName;
        IsAdmin = isAdmin;
        // Card commands receive the clicked item as their parameter. A parameter of another type
        // becomes null through the as cast, and the handler then returns without calling the
        // server.
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        AcceptCommand = new RelayCommand(async p => await AcceptAsync(p as QrOrderCard));
        GiveToWaiterCommand = new RelayCommand(async p => await GiveToWaiterAsync(p as QrOrderCard));
        DeclineCommand = new RelayCommand(async p => await DeclineAsync(p as QrOrderCard));
        NextCommand = new RelayCommand(async p => await NextAsync(p as QrOrderCard));
        FoodNextCommand = new RelayCommand(async p => await FoodNextAsync(p as QrOrderCard));
        SaveLocationCommand = new RelayCommand(async _ => await SaveLocationAsync());
        ClearLocationCommand = new RelayCommand(async _ => await SaveAsync(
            new QrSettingsDto(ClearLocation: true),
            "The bar's location is forgotten: customers aren't asked for theirs."));
        NewLinkCommand = new RelayCommand(async p => await NewLinkAsync(p as QrPlaceRow));
        // Collects the rows ticked in Places. With none ticked, PrintCards shows an error instead
        // of a preview.
        PrintCardsCommand = new RelayCommand(_ => PrintCards(
            Places.Where(p => p.IsSelected).ToList()));
        PrintOneCommand = new RelayCommand(p => { if (p is QrPlaceRow row) PrintCards([row]); });
        AddPromoCommand = new RelayCommand(async _ => await AddPromoAsync());
        RemovePromoCommand = new RelayCommand(async p =>
        {
            if (p is QrPromoDto promo) await RemovePromoAsync(promo);
        });
        // EndChoices is set by its property initializer before the constructor body runs, so index
        // 3 already exists here.
        PromoEnds = EndChoices[3]; // midnight: the common one
        // Adds one checkbox per value from BarDays.Order, labelled with its short name. The ticked
        // ones become the day mask in AddPromoAsync.
        foreach (var d in BarDays.Order())
            PromoDays.Add(new CheckOption(d, BarDays.Short[d]));
        // Each tick calls LoadAsync quietly. LoadAsync catches its own errors, and its IsBusy
        // check drops a tick that arrives while a refresh is still running.
        _timer.Tick += async (_, _) => await LoadAsync(quiet: true);
    }

    public bool IsAdmin { get; }
    public ObservableCollection<QrOrderCard> Waiting { get; } = [];
    public ObservableCollection<QrOrderCard> InProgress { get; } = [];
    public ObservableCollection<QrOrderCard> Finished { get; } = [];
    public ObservableCollection<QrPlaceRow> Places { get; } = [];
    public System.Windows.Input.ICommand AddPromoCommand { get; }
    public System.Windows.Input.ICommand RemovePromoCommand { get; }

    /// <summary>The advert: its title, the detail customers see, and when it starts.</summary>
    public string PromoTitle { get => _promoTitle; set => SetField(ref _promoTitle, value); }
    public string PromoDetail { get => _promoDetail; set => SetField(ref _promoDetail, value); }
    public string PromoStarts { get => _promoStarts; set => SetField(ref _promoStarts, value); }

    public ObservableCollection<Services.QrPromoDto> Promos { get; } = [];
    private string _promoTitle = "", _promoDetail = "", _promoStarts = "";
    private string _promoFrom = "20:00", _promoTo = "00:00";

    /// <summary>The days of the week a weekly promo shows on.</summary>
    public ObservableCollection<CheckOption> PromoDays { get; } = [];

    /// <summary>
    /// Stays null! until the constructor assigns EndChoices[3]. AddPromoAsync still falls back to
    /// that entry if a binding sets this to null.
    /// </summary>
    private PromoEnd _promoEnds = null!;

    /// <summary>Named choices instead of a calendar: each turns the start into the end.</summary>
    public IReadOnlyList<PromoEnd> EndChoices { get; } = new[]
    {
        new PromoEnd("1 hour later", s => s.AddHours(1)),
        new PromoEnd("2 hours later", s => s.AddHours(2)),
        new PromoEnd("3 hours later", s => s.AddHours(3)),
        new PromoEnd("At midnight", s => NextAt(s, 0)),
        new PromoEnd("At 02:00", s => NextAt(s, 2)),
        new PromoEnd("At closing, 04:00", s => NextAt(s, 4)),
        new PromoEnd("In a week", s => s.AddDays(7))
    };

    public PromoEnd PromoEnds { get => _promoEnds; set => SetField(ref _promoEnds, value); }

    /// <summary>Once is tonight; weekly repeats on the days below.</summary>
    public bool PromoWeekly
    {
        get => _promoWeekly;
        // PromoOnce is computed from the same field, so it is raised only when SetField reports a
        // real change.
        set { if (SetField(ref _promoWeekly, value)) OnPropertyChanged(nameof(PromoOnce)); }
    }
    private bool _promoWeekly;
    public bool PromoOnce => !_promoWeekly;
    public string PromoFrom { get => _promoFrom; set => SetField(ref _promoFrom, value); }
    public string PromoTo { get => _promoTo; set => SetField(ref _promoTo, value); }

    /// <summary>
    /// From turns the chosen start into the end time. ToString returns Label, so a combo box can
    /// show the choice without a template.
    /// </summary>
    public sealed record PromoEnd(string Label, Func<DateTimeOffset, DateTimeOffset> From)
    {
        public override string ToString() => Label;
    }

    /// <summary>A free drink goes with the promo: switching it on loads the menu to
    /// pick the drink from.</summary>
    public bool PromoGiveaway
    {
        get => _promoGiveaway;
        set
        {
            // Loads the menu only when the giveaway is switched on and no items are loaded yet.
            // The load is not awaited, and LoadMenuAsync reports its own errors.
            if (SetField(ref _promoGiveaway, value) && value && MenuItems.Count == 0) _ = LoadMenuAsync();
        }
    }
    private bool _promoGiveaway;

    /// <summary>How many get the free drink.</summary>
    public string GiveawayCount { get => _giveawayCount; set => SetField(ref _giveawayCount, value); }
    private string _giveawayCount = "10";

    public QrMenuItemDto? GiveawayItem { get => _giveawayItem; set => SetField(ref _giveawayItem, value); }
    private QrMenuItemDto? _giveawayItem;

    /// <summary>The items on the menu, for the free-drink and reward picks.</summary>
    public ObservableCollection<QrMenuItemDto> MenuItems { get; } = [];

    /// <summary>
    /// Flattens the categories into one list, keeping the server's order. The list is cleared only
    /// after the fetch succeeded, so a failure keeps the previous items.
    /// </summary>
    private async Task LoadMenuAsync()
    {
        try
        {
            var menu = await _api.GetQrMenuAsync();
            MenuItems.Clear();
            foreach (var item in menu.Categories.SelectMany(c => c.Items)) MenuItems.Add(item);
        }
        catch (Exception ex) { ShowError("Could not load the menu. " + Describe(ex)); }
    }

    /// <summary>How many get the free drink and which one, or what's missing; all empty
    /// when the promo has no giveaway.</summary>
    private (int? count, IReadOnlyList<Guid>? ids, string? error) Giveaway()
    {
        // Without a giveaway, all three parts are null. AddPromoAsync then sends null count and
        // ids and sees no error.
        if (!PromoGiveaway) return (null, null, null);
        // The count must parse as a whole number from 1 to 500. "10" passes; "0", "501" and "10
        // drinks" fail. Surrounding spaces are trimmed first.
        if (!int.TryParse(GiveawayCount.Trim(), out var count) || count is < 1 or > 500)
            return (null, null, "Say how many get a free drink, e.g. 10.");
        if (GiveawayItem is null) return (null, null, "Choose the free drink.");
        // The chosen drink goes out as a one-element id list.
        return (count, [GiveawayItem.Id], null);
    }

    /// <summary>The next time the clock shows that hour: already past today's becomes the
    /// same hour tomorrow ("At midnight" tapped at 23:30 means midnight coming).</summary>
    private static DateTimeOffset NextAt(DateTimeOffset from, int hour)
    {
        // Builds today's date at the given hour, keeping the start's offset. If that moment is not
        // strictly later than the start, a day is added. Example: a start of 01:00 with hour 2
        // gives 02:00 the same day, while a start of exactly 04:00 with hour 4 gives 04:00 the
        // next day.
        var at = new DateTimeOffset(from.Date.AddHours(hour), from.Offset);
        return at > from ? at : at.AddDays(1);
    }

    private async Task LoadPromosAsync()
    {
        // On failure Promos keeps its current contents.
        try { ShowPromos(await _api.GetQrPromosAsync()); }
        catch { /* the offers tab isn't critical */ }
    }

    /// <summary>
    /// HasPromos is computed from the collection, so it is raised by hand after the rebuild.
    /// </summary>
    private void ShowPromos(System.Collections.Generic.IEnumerable<QrPromoDto> promos)
    {
        Promos.Clear();
        foreach (var p in promos) Promos.Add(p);
        OnPropertyChanged(nameof(HasPromos));
    }

    public bool HasPromos => Promos.Count > 0;

    /// <summary>
    /// Checks the title and the giveaway first, then takes one of two paths. A weekly promo is sent
    /// with a day mask and from/to times; a one-off is sent with a start and an end. Both paths
    /// replace Promos with the list the server returns, and clear the booked performers and the
    /// typed text only after the server accepted.
    /// </summary>
    private async Task AddPromoAsync()
    {
        if (PromoTitle.Trim().Length == 0)
        {
            ShowError("Say what's on, e.g. Happy hour on Mosi, or DJ Mike from 21:00.");
            return;
        }
        var give = Giveaway();
        if (give.error is not null) { ShowError(give.error); return; }
        if (PromoWeekly)
        {
            // Each ticked day adds 1 shifted left by its value, so days with values 3 and 4 give 8
            // + 16 = 24. With no ticks the mask is 0, which is refused below.
            var mask = PromoDays.Where(d => d.IsChecked).Sum(d => 1 << (int)d.Value);
            if (mask == 0) { ShowError("Tick the days it's on, e.g. Wed and Thu."); return; }
            // Both times are parsed with the invariant culture. Equal times are refused. A from
            // time later than the to time is accepted as running past midnight, for example 20:00
            // to 00:00.
            if (!TimeOnly.TryParse(PromoFrom.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var from)
                || !TimeOnly.TryParse(PromoTo.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var to)
                || from == to)
            {
                ShowError("Give the times, e.g. from 20:00 to 00:00 (it may run past midnight).");
                return;
            }
            try
            {
                // Times are sent re-formatted as HH:mm, so "20:00" and "20:00:00" reach the server
                // alike. An empty detail is sent as null.
                ShowPromos(await _api.AddWeeklyQrPromoAsync(PromoTitle.Trim(),
                    PromoDetail.Trim().Length == 0 ? null : PromoDetail.Trim(), mask,
                    from.ToString("HH:mm"), to.ToString("HH:mm"),
                    give.count, give.ids, BookedPerformers()));
                ClearBooked();
                ShowStatus($"\"{PromoTitle.Trim()}\" shows every {BarDays.Describe(mask)}, " +
                    $"{from:HH\\:mm}–{to:HH\\:mm}, until you remove it.");
                // Clears only the title and detail on the weekly path. PromoStarts is not used
                // there and is left alone.
                PromoTitle = PromoDetail = "";
            }
            catch (Exception ex) { ShowError(Describe(ex)); }
            return;
        }
        // One-off path: with an empty start field, the promo starts now.
        var now = DateTimeOffset.Now;
        var starts = now;
        if (PromoStarts.Trim().Length > 0)
        {
            if (!TimeOnly.TryParse(PromoStarts.Trim(), System.Globalization.CultureInfo.InvariantCulture,
                    out var at))
            {
                ShowError("Type the start as a time, e.g. 21:00, or leave it empty for now.");
                return;
            }
            // The typed time is placed on today's date in the local offset. Example: at 21:10,
            // typing 21:00 is more than a minute back and moves to 21:00 tomorrow. Typing 21:10 at
            // 21:10:30 stays today, is not later than now, and is sent as a null start below.
            starts = new DateTimeOffset(now.Date + at.ToTimeSpan(), now.Offset);
            if (starts < now.AddMinutes(-1)) starts = starts.AddDays(1); // a time passed means tomorrow's
        }
        // The end comes from the chosen PromoEnd applied to the start. A start of 21:00 with "2
        // hours later" ends at 23:00; with "At midnight" it ends at 00:00 the next day through
        // NextAt.
        var ends = (PromoEnds ?? EndChoices[3]).From(starts);
        try
        {
            // A start that is not in the future is sent as null. The status line below then leaves
            // out the "from" time.
            ShowPromos(await _api.AddQrPromoAsync(PromoTitle.Trim(),
                PromoDetail.Trim().Length == 0 ? null : PromoDetail.Trim(),
                starts > now ? starts : null, ends,
                give.count, give.ids, BookedPerformers()));
            ClearBooked();
            ShowStatus($"\"{PromoTitle.Trim()}\" is on the customers' menu" +
                (starts > now ? $" from {starts:HH\\:mm}" : "") + $" until {ends:ddd HH\\:mm}.");
            PromoTitle = PromoDetail = PromoStarts = "";
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    /// <summary>
    /// The server answers with the remaining promos, and ShowPromos rebuilds the list from that
    /// answer.
    /// </summary>
    private async Task RemovePromoAsync(QrPromoDto promo)
    {
        try
        {
            ShowPromos(await _api.RemoveQrPromoAsync(promo.Id));
            ShowStatus($"\"{promo.Title}\" is off the menu.");
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    public System.Windows.Input.ICommand RefreshCommand { get; }
    public System.Windows.Input.ICommand AcceptCommand { get; }
    public System.Windows.Input.ICommand GiveToWaiterCommand { get; }
    public System.Windows.Input.ICommand DeclineCommand { get; }
    public System.Windows.Input.ICommand NextCommand { get; }
    public System.Windows.Input.ICommand FoodNextCommand { get; }
    public System.Windows.Input.ICommand SaveLocationCommand { get; }
    public System.Windows.Input.ICommand ClearLocationCommand { get; }
    public System.Windows.Input.ICommand NewLinkCommand { get; }
    public System.Windows.Input.ICommand PrintCardsCommand { get; }
    public System.Windows.Input.ICommand PrintOneCommand { get; }

    /// <summary>
    /// Counts come from the Waiting and InProgress collections. LoadAsync raises Summary after
    /// refilling them.
    /// </summary>
    public string Summary => _orderingOpen
        ? $"Taking orders  ·  {Waiting.Count} waiting  ·  {InProgress.Count} in progress"
        : "Not taking orders by phone. Switch it on under QR cards and settings.";

    public bool IsTakingOrders => _orderingOpen;

    public bool OrderingOpen
    {
        get => _orderingOpen;
        set
        {
            // SetField returns false when the value is unchanged. Re-applying the server's own
            // value therefore neither notifies nor saves.
            if (!SetField(ref _orderingOpen, value)) return;
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(IsTakingOrders));
            // The save is started without being awaited. Its Apply sets this property again while
            // the guard is lowered, so the save doesn't loop.
            if (_settingsLoaded) _ = SaveAsync(new QrSettingsDto(OrderingOpen: value),
                value ? "Taking orders by phone. Customers can scan the cards now."
                      : "Not taking orders by phone. The cards tell customers to ask a waiter.");
        }
    }

    public bool BlockWithoutLocation
    {
        get => _blockWithoutLocation;
        set
        {
            if (!SetField(ref _blockWithoutLocation, value)) return;
            if (_settingsLoaded) _ = SaveAsync(new QrSettingsDto(BlockWithoutLocation: value),
                value ? "Customers who don't share their location can't order."
                      : "Customers who don't share their location can order; their orders say so.");
        }
    }

    /// <summary>
    /// The radius is sent as soon as it changes. RadiusChoices offers the values the picker can
    /// show.
    /// </summary>
    public int RadiusMeters
    {
        get => _radius;
        set
        {
            if (!SetField(ref _radius, value)) return;
            if (_settingsLoaded)
                _ = SaveAsync(new QrSettingsDto(RadiusMeters: value),
                    $"Within {value} m of the bar counts as at the bar.");
        }
    }

    public string Coordinates { get => _coordinates; set => SetField(ref _coordinates, value); }

    /// <summary>
    /// Shows coordinates only when the shop has a location and both values are present, formatted
    /// to five decimals with the invariant culture. Otherwise it shows the setup hint.
    /// </summary>
    public string LocationText => _shop is { HasLocation: true, Latitude: { } lat, Longitude: { } lng }
        ? $"Set: {lat.ToString("0.00000", System.Globalization.CultureInfo.InvariantCulture)}, " +
          $"{lng.ToString("0.00000", System.Globalization.CultureInfo.InvariantCulture)}. " +
          "Customers are asked for their location once."
        : "Not set yet: customers aren't asked for their location. The easiest way: stand in the bar with " +
          "the owner's phone and tap \"Use this spot as the bar\" (owner app → Table orders → Settings).";

    public bool HasLocation => _shop?.HasLocation ?? false;

    public IReadOnlyList<int> RadiusChoices { get; } = [100, 200, 300, 500, 1000];

    /// <summary>
    /// The loads start without waiting for each other and may finish in any order. The timer starts
    /// first, but its first tick comes 5 seconds later, so the direct LoadAsync here is the first
    /// refresh.
    /// </summary>
    public void Start()
    {
        _timer.Start();
        _ = LoadShopAsync();
        _ = LoadAsync();
        _ = LoadPromosAsync();
        _ = LoadDjAsync();
        _ = LoadRewardsAsync();
        _ = CheckKitchenAsync();
        _ = LoadPerformersAsync();
    }

    /// <summary>
    /// Stops only the timer. Loads already running still finish and update the collections.
    /// </summary>
    public void Stop() => _timer.Stop();

    private async Task LoadShopAsync()
    {
        try { Apply(await _api.GetQrAsync()); }
        catch (Exception ex) { ShowError("Could not load QR ordering. " + Describe(ex)); }
    }

    /// <summary>
    /// Takes a shop answer from the server: the load, a saved setting or a new link. It copies the
    /// switches with the save guard lowered, then the tip settings, then rebuilds the places.
    /// </summary>
    private void Apply(QrShopDto shop)
    {
        _shop = shop;
        _settingsLoaded = false;
        OrderingOpen = shop.OrderingOpen;
        BlockWithoutLocation = shop.BlockWithoutLocation;
        RadiusMeters = shop.RadiusMeters;
        _settingsLoaded = true;
        ApplyTips(shop);
        Places.Clear();
        // Places is rebuilt with new row objects, and only places marked active are listed.
        foreach (var p in shop.Places.Where(p => p.IsActive)) Places.Add(new QrPlaceRow(p));
        OnPropertyChanged(nameof(LocationText));
        OnPropertyChanged(nameof(HasLocation));
        OnPropertyChanged(nameof(Summary));
    }

    /// <summary>
    /// The board's refresh: rings for new orders, refills the columns, and keeps the
    /// ordering switch and the DJ queue current.
    /// </summary>
    public async Task LoadAsync(bool quiet = false)
    {
        // A refresh already running makes this call return immediately. This covers timer ticks,
        // the Refresh button and the reloads after each action.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var result = await _api.GetQrOrdersAsync();
            var now = DateTimeOffset.Now;
            // A new order rings; one left waiting over a minute rings again, at most every 30 seconds.
            if (_known is not null && result.Orders.Any(o => o.Status == "Pending" && !_known.Contains(o.Id))
                || result.Orders.Any(o => o.Status == "Pending" && now - o.CreatedAt > TimeSpan.FromMinutes(1))
                   && now - _lastBeep > TimeSpan.FromSeconds(30))
            {
                // The condition is (new pending id and a previous refresh) or (a pending order
                // older than a minute and more than 30 seconds since the last ring). A brand-new
                // order rings at once regardless of the gap. Example: an order from 20:00 left
                // pending rings on arrival, rings again at 20:01, then about every 35 seconds,
                // because with 5-second ticks the gap must exceed 30 seconds.
                SystemSounds.Exclamation.Play();
                _lastBeep = now;
            }
            // Replaced with every id in this answer, not just the pending ones, so an order that
            // is still pending doesn't ring again as new.
            _known = result.Orders.Select(o => o.Id).ToHashSet();
            // The window's taskbar button says how many need a decision: an unattended booth
            // isn't useful if nobody can tell it's asking.
            WindowFront.SetBadge(result.Orders.Count(o => o.Status == "Pending"));
            // Awaited before the columns are filled. LoadMoneyAsync swallows its own errors, so a
            // failure there doesn't stop the refresh.
            await LoadMoneyAsync();
            if (IsAdmin) await LoadBannerOnceAsync();
            // Keyed by the order's Customer string. A missing map means no card gets a warning.
            var warnings = result.LeftUnpaidBefore ?? new Dictionary<string, DateTimeOffset>();
            // Waiting cards are built without staff info, oldest first.
            Fill(Waiting, result.Orders.Where(o => o.Status == "Pending").OrderBy(o => o.CreatedAt), warnings);
            Fill(InProgress, result.Orders.Where(IsLiveOrder).OrderBy(o => o.CreatedAt), warnings, result.Staff);
            // Finished keeps served, declined and expired orders that IsLiveOrder does not count
            // as live, newest update first.
            Fill(Finished, result.Orders
                .Where(o => o.Status is "Served" or "Declined" or "Expired" && !IsLiveOrder(o))
                .OrderByDescending(o => o.UpdatedAt), warnings, result.Staff);
            // Kept in sync from here too, so a dashboard left open for hours stops
            // claiming ordering is off the moment someone flips the switch in setup.
            if (_settingsLoaded && result.OrderingOpen != _orderingOpen)
            {
                // The guard is lowered so that copying the server's value doesn't send it straight
                // back as a save.
                _settingsLoaded = false;
                OrderingOpen = result.OrderingOpen;
                _settingsLoaded = true;
            }
            OnPropertyChanged(nameof(Summary));
            // Quiet refreshes post the time only while HasError is true. A normal refresh always
            // posts it.
            if (!quiet || HasError) ShowStatus($"Updated {DateTime.Now:HH:mm:ss}.");
            // Starts a DJ refresh on every pass without awaiting it, so the booth lists follow the
            // timer too.
            _ = LoadDjAsync();
        }
        catch (Exception ex) { ShowError("Could not load the table orders. " + Describe(ex) + " Trying again in a few seconds."); }
        finally { IsBusy = false; }
    }

    /// <summary>Hand this order to a named waiter.</summary>
    private async Task GiveToWaiterAsync(QrOrderCard? card)
    {
        if (card is null) return;
        List<StaffPersonDto> waiters;
        FloorDto? floor = null;
        try
        {
            var people = await _api.GetStaffPeopleAsync();
            // Only staff marked as waiting tables are offered. If that fetch fails, the method
            // shows an error and stops.
            waiters = people.Where(p => p.WaitsTables).ToList();
            // The floor is optional. Without it, every waiter is listed as not on the app and
            // sorted by name alone.
            try { floor = await _api.GetFloorAsync(); } catch { /* the list below works without it */ }
        }
        catch (Exception ex) { ShowError("Could not load the waiters. " + Describe(ex)); return; }
        if (waiters.Count == 0)
        {
            ShowError("No waiters yet. Add them under Users (position Waiter), and link their phones.");
            return;
        }
        // Finds the waiter's entry on the floor by id. Null means the floor wasn't loaded or the
        // waiter isn't on it.
        FloorPersonDto? Working(StaffPersonDto w) => floor?.Waiters
            .FirstOrDefault(x => x.Id == w.Id);
        // Waiters on the floor sort by how many orders they have on the go, and those not on it
        // get 99 and go last. Ties sort by name. Example: A with 2, B not on the floor and C with
        // 0 gives C, A, B.
        waiters = waiters.OrderBy(w => Working(w)?.OnTheGo ?? 99)
            .ThenBy(w => w.Name).ToList();
        // The title names the order, the customer (or "the customer") and the place. Each list
        // entry shows the waiter's workload.
        var picked = _dialogs.PickFromList(
            $"Give order {card.Order.Number} ({card.Order.CustomerName ?? "the customer"} at {card.Order.Place}) to",
            waiters, w =>
            {
                var working = Working(w);
                return working is null
                    ? $"{w.Name}  (not on the app in the last 10 min)"
                    : $"{w.Name}  (working, {(working.OnTheGo == 0 ? "nothing" : working.OnTheGo.ToString())} on the go)";
            });
        if (picked is null) return; // walked away: the order is still waiting
        // The chosen waiter goes into AcceptAsync, which sends their id with the acceptance.
        await AcceptAsync(card, picked);
    }

    /// <summary>
    /// Takes the order: it goes on the guest's tab as a round (a new tab when they have none),
    /// for the given waiter when one was picked.
    /// </summary>
    private async Task AcceptAsync(QrOrderCard? card, StaffPersonDto? forWaiter = null)
    {
        if (card is null) return;
        try
        {
            // Without a waiter, a null id is sent. The result names the round and the tab the
            // order was added to.
            var accepted = await _api.AcceptQrOrderAsync(card.Order.Id, forWaiter?.Id);
            // The board reloads before the status is shown. The catch reloads too, so a failed
            // accept still leaves the columns showing the server's state.
            await LoadAsync(quiet: true);
            ShowStatus($"Order {card.Order.Number} accepted: round {accepted.Round.Round} on {accepted.Round.Tab.Title}"
                + (forWaiter is null ? "." : $", for {forWaiter.Name}."));
        }
        catch (Exception ex) { await LoadAsync(quiet: true); ShowError(Describe(ex)); }
    }

    private async Task DeclineAsync(QrOrderCard? card)
    {
        if (card is null) return;
        // A null result means the dialog was cancelled, and nothing is sent.
        var reason = _dialogs.AskText($"Decline order {card.Order.Number}",
            "Tell the customer why (they see this on their phone):",
            "Sorry, we're out of that. Please choose something else.", true, okText: "Decline");
        if (reason is null) return;
        try
        {
            await _api.DeclineQrOrderAsync(card.Order.Id, reason);
            await LoadAsync(quiet: true);
            ShowStatus($"Order {card.Order.Number} declined. The customer sees why.");
        }
        catch (Exception ex) { await LoadAsync(quiet: true); ShowError(Describe(ex)); }
    }

    private async Task NextAsync(QrOrderCard? card)
    {
        // A card with no next status has no step to move to, and the command does nothing.
        if (card?.NextStatus is not { } next) return;
        try
        {
            // The card's current status is sent along with the target status.
            await _api.MoveQrOrderAsync(card.Order.Id, next, card.Order.Status);
            await LoadAsync(quiet: true);
            ShowStatus($"Order {card.Order.Number}: {card.NextText.ToLowerInvariant()}. The customer's phone shows it.");
        }
        catch (Exception ex) { await LoadAsync(quiet: true); ShowError(Describe(ex)); }
    }

    /// <summary>Moves the food along on its own; the customer's phone shows each step.</summary>
    private async Task FoodNextAsync(QrOrderCard? card)
    {
        // Food moves through its own steps, separate from the order's main status.
        if (card?.FoodNextStatus is not { } next) return;
        try
        {
            await _api.MoveQrFoodAsync(card.Order.Id, next);
            await LoadAsync(quiet: true);
            ShowStatus($"Order {card.Order.Number}: {card.FoodNextText.ToLowerInvariant()}. The customer's phone shows it.");
        }
        catch (Exception ex) { await LoadAsync(quiet: true); ShowError(Describe(ex)); }
    }

    /// <summary>
    /// On success the returned shop goes through Apply, so the switches and places show what the
    /// server stored. On failure the shop is reloaded, so a switch the user flipped returns to the
    /// server's value.
    /// </summary>
    private async Task SaveAsync(QrSettingsDto settings, string done)
    {
        try { Apply(await _api.SaveQrSettingsAsync(settings)); ShowStatus(done); }
        catch (Exception ex) { ShowError(Describe(ex)); await LoadShopAsync(); }
    }

    private async Task SaveLocationAsync()
    {
        // Commas, spaces and semicolons all separate the values, and empty pieces are dropped.
        // "-15.41670, 28.28330" gives two parts, while three numbers are refused below.
        var parts = Coordinates.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries);
        // Latitude must lie between -90 and 90 and longitude between -180 and 180, parsed with a
        // dot as the decimal mark under the invariant culture.
        if (parts.Length != 2
            || !double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var lat)
            || !double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var lng)
            || lat is < -90 or > 90 || lng is < -180 or > 180)
        {
            ShowError("Paste the two numbers Google Maps shows when you right-click the bar, e.g. -15.41670, 28.28330.");
            return;
        }
        await SaveAsync(new QrSettingsDto(Latitude: lat, Longitude: lng),
            "The bar's location is saved. Customers are asked for theirs once.");
        // The field is cleared once SaveAsync returns. SaveAsync catches its own errors.
        Coordinates = "";
    }

    private async Task NewLinkAsync(QrPlaceRow? row)
    {
        if (row is null) return;
        if (!_dialogs.Confirm($"Give {row.Place.Label} a new link? Its printed card stops working, " +
            "so print the new one and swap it. Use this when a photo of the card went around.", "New link")) return;
        try
        {
            // The server answers with the whole shop, so Apply rebuilds Places and the row shows
            // its new link.
            Apply(await _api.NewQrLinkAsync(row.Place.PosTableId));
            ShowStatus($"{row.Place.Label} has a new link. Print its card and swap the old one.");
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private void PrintCards(IReadOnlyList<QrPlaceRow> rows)
    {
        if (rows.Count == 0)
        {
            ShowError("Tick the tables to print cards for. No tables? Add them in Bar setup → Tables.");
            return;
        }
        // The preview is offered with a file name that carries today's date.
        _dialogs.PreviewDocument(
            Documents.QrCardsDocument.Create(_businessName,
                [.. rows.Select(r => new Documents.QrCard(r.Place.Label, r.Place.Area, r.Place.Url))]),
            "QR cards for the tables", $"QR-cards-{DateTime.Today:yyyy-MM-dd}.pdf");
    }

    /// <summary>
    /// Rebuilds the list from scratch. A warning is looked up only for orders that have a Customer,
    /// and staff info only when a staff map was passed.
    /// </summary>
    private static void Fill(ObservableCollection<QrOrderCard> list, IEnumerable<QrOrderDto> orders,
        IReadOnlyDictionary<string, DateTimeOffset> warnings,
        IReadOnlyDictionary<Guid, QrOrderStaffDto>? staff = null)
    {
        list.Clear();
        foreach (var o in orders)
            list.Add(new QrOrderCard(o,
                o.Customer is not null && warnings.TryGetValue(o.Customer, out var w) ? w : null,
                staff is not null && staff.TryGetValue(o.Id, out var s) ? s : null));
    }

    /// <summary>
    /// Builds a card just to read its IsLive rule, so LoadAsync uses the same rule the cards use.
    /// </summary>
    internal static bool IsLiveOrder(QrOrderDto o) => new QrOrderCard(o, null, null).IsLive;
}

// The DJ booth: song and karaoke requests, and the tips that come with them.
public sealed partial class QrOrdersViewModel
{
    private bool _djOn;
    /// <summary>
    /// Set when the user types a mobile-money number. From then on ShowDj stops overwriting that
    /// field.
    /// </summary>
    private bool _djMobileEdited;
    private Guid? _djUserId;
    private DateTimeOffset? _djSeenAt;
    private bool _djAtBooth;
    private DateTimeOffset? _djBackAt;
    private string? _djUserName;
    /// <summary>
    /// Lowered while ShowDj copies server values, so the DjOn setter doesn't send them back through
    /// SetDjAsync.
    /// </summary>
    private bool _djLoaded;
    private string _djName = "";
    private string _djMobileMoney = "";
    private System.Windows.Input.ICommand? _djPlay, _djPlayed, _djSkip, _djCash, _djMobile, _djSaveName;

    public ObservableCollection<QrDjRow> DjQueue { get; } = [];
    public ObservableCollection<QrDjRow> DjKaraoke { get; } = [];
    public ObservableCollection<QrDjRow> DjMoney { get; } = [];

    /// <summary>
    /// These commands send a new status for one request, then reload the booth.
    /// </summary>
    public System.Windows.Input.ICommand DjPlayCommand
        => _djPlay ??= new RelayCommand(async p => await DjStatusAsync(p as QrDjRow, "Playing"));

    public System.Windows.Input.ICommand DjPlayedCommand
        => _djPlayed ??= new RelayCommand(async p => await DjStatusAsync(p as QrDjRow, "Played"));

    public System.Windows.Input.ICommand DjSkipCommand
        => _djSkip ??= new RelayCommand(async p => await DjStatusAsync(p as QrDjRow, "Skipped"));

    public System.Windows.Input.ICommand DjCollectCashCommand
        => _djCash ??= new RelayCommand(async p => await DjCollectAsync(p as QrDjRow, "Cash"));

    public System.Windows.Input.ICommand DjCollectMobileCommand
        => _djMobile ??= new RelayCommand(async p => await DjCollectAsync(p as QrDjRow, "MobileMoney"));

    /// <summary>
    /// Re-sends the current on/off state and shows the result.
    /// </summary>
    public System.Windows.Input.ICommand DjSaveNameCommand
        => _djSaveName ??= new RelayCommand(async _ => await SetDjAsync(_djOn));

    public bool DjOn
    {
        get => _djOn;
        set
        {
            if (!SetField(ref _djOn, value)) return;
            OnPropertyChanged(nameof(DjSummary));
            // Only a change the user makes is sent. Values set by ShowDj pass while _djLoaded is
            // false.
            if (_djLoaded) _ = SetDjAsync(value);
        }
    }

    public string DjName { get => _djName; set => SetField(ref _djName, value); }

    /// <summary>Once typed here, the refresh no longer overwrites it.</summary>
    public string DjMobileMoney
    {
        get => _djMobileMoney;
        // Marks the field as edited only on a real change.
        set { if (SetField(ref _djMobileMoney, value)) _djMobileEdited = true; }
    }

    public string DjSummary => !_djOn
        ? "Not taking requests. The DJ switches it on from his phone (ZalveRex app), or here."
        : $"Taking requests  ·  {DjQueue.Count(r => r.IsWaiting)} songs and {DjKaraoke.Count(r => r.IsWaiting)} singers waiting";

    public bool HasDjMoney => DjMoney.Count > 0;
    /// <summary>
    /// The sum of the amounts in DjMoney. DjMoneyText shows it with two decimals.
    /// </summary>
    public decimal DjMoneyTotal => DjMoney.Sum(r => r.Request.Amount);
    public string DjMoneyText => $"K{DjMoneyTotal:N2} to collect";

    /// <summary>
    /// The stage name is added only when it is set and differs from the linked user's name. Until
    /// LoadDjUserAsync finishes, the name reads "The DJ".
    /// </summary>
    public string DjWho => _djUserId is null
        ? "No DJ yet"
        : (_djUserName ?? "The DJ") + " is the DJ" +
          (DjName.Length > 0 && DjName != _djUserName ? $": customers see \"{DjName}\"" : "");

    public string DjWhoDetail
    {
        get
        {
            // Checks apply in this order: off, back-soon time, at the booth, last seen, never
            // seen. The first that matches sets the status line, then the tips sentence is added.
            if (_djUserId is null)
                return "Link the DJ's phone (Users → Link this person's phone) and he opens the DJ booth: " +
                    "his name and tips number come with him.";
            string where;
            if (!_djOn) where = "⚪ Not taking requests. ";
            else if (_djBackAt is { } back)
                where = $"🟠 Back soon: he said about {back.ToLocalTime():HH:mm}. Requests wait for him. ";
            else if (_djAtBooth) where = "🟢 At the booth. ";
            else if (_djSeenAt is { } seen)
            {
                // The date is added only when the last sighting was not today.
                var local = seen.ToLocalTime();
                where = $"🟠 Away: his phone last had the booth open at {local:HH:mm}" +
                    (local.Date != DateTime.Today ? $" on {local:d MMM}" : "") + ". ";
            }
            else where = "🟠 Away: his phone hasn't opened the booth yet. ";
            return where + (DjMobileMoney.Length > 0
                    ? "Tips straight to his Airtel Money: " + DjMobileMoney + ". "
                    : "Tips with the bill only (no Airtel Money number). ") +
                "He changes these on his phone.";
        }
    }

    /// <summary>
    /// Looks up the linked user's name among the staff. If the fetch fails, the name is cleared and
    /// DjWho falls back to "The DJ".
    /// </summary>
    private async Task LoadDjUserAsync(Guid id)
    {
        try
        {
            var people = await _api.GetStaffPeopleAsync();
            _djUserName = people.FirstOrDefault(p => p.Id == id)?.Name;
        }
        catch { _djUserName = null; }
        OnPropertyChanged(nameof(DjWho));
    }

    private async Task LoadDjAsync()
    {
        try { ShowDj(await _api.GetQrDjAsync()); }
        catch { /* the booth tab isn't critical */ }
    }

    /// <summary>
    /// Applies a booth state from the server. Order matters: _djLoaded stays false until the
    /// switch, name and mobile-money fields are set, and the lists are filled after it is raised.
    /// </summary>
    private void ShowDj(QrDjStateDto state)
    {
        _djLoaded = false;
        DjOn = state.On;
        DjName = state.Name ?? "";
        _djSeenAt = state.SeenAt;
        _djAtBooth = state.AtBooth;
        // The back-soon time is kept only while presence is "BackSoon", so a stale time is not
        // shown.
        _djBackAt = state.Presence == "BackSoon" ? state.BackAt : null;
        // The name is fetched again only when the linked user changes. Meanwhile it is cleared so
        // an old name isn't shown.
        if (state.UserId != _djUserId)
        {
            _djUserId = state.UserId;
            _djUserName = null;
            if (state.UserId is { } id) _ = LoadDjUserAsync(id);
        }
        OnPropertyChanged(nameof(DjWho));
        OnPropertyChanged(nameof(DjWhoDetail));
        if (!_djMobileEdited)
        {
            // Writes the backing field, not the property, so _djMobileEdited stays false.
            _djMobileMoney = state.MobileMoney ?? "";
            OnPropertyChanged(nameof(DjMobileMoney));
        }
        _djLoaded = true;
        Fill(DjQueue, state, "Song");
        Fill(DjKaraoke, state, "Karaoke");
        DjMoney.Clear();
        // Lists tips still owed: a positive amount, not collected, not paid directly, and not on a
        // skipped or "NotReceived" request. Oldest first, unnumbered.
        foreach (var r in state.Requests
            .Where(r => r.Amount > 0 && !r.Collected && !r.IsDirect && r.Status is not ("Skipped" or "NotReceived"))
            .OrderBy(r => r.CreatedAt))
            DjMoney.Add(new QrDjRow(r, 0));
        OnPropertyChanged(nameof(DjSummary));
        OnPropertyChanged(nameof(HasDjMoney));
        OnPropertyChanged(nameof(DjMoneyText));
    }

    /// <summary>The one playing first, then the waiting ones in turn, numbered.</summary>
    private static void Fill(ObservableCollection<QrDjRow> list, QrDjStateDto state, string kind)
    {
        // Example: playing P, plus waiting W1 (20:00) and W2 (20:05), gives P at 0, W1 at 1 and W2
        // at 2. A playing request is shown at position 0.
        list.Clear();
        var position = 0;
        foreach (var r in state.Requests
            .Where(r => r.Kind == kind && r.Status is "Playing" or "Waiting")
            .OrderBy(r => r.Status == "Playing" ? 0 : 1)
            .ThenBy(r => r.CreatedAt))
            list.Add(new QrDjRow(r, r.Status == "Waiting" ? ++position : 0));
    }

    /// <summary>
    /// The server answers with the full state, so ShowDj refreshes the lists and the presence text
    /// along with the switch.
    /// </summary>
    private async Task SetDjAsync(bool on)
    {
        try
        {
            ShowDj(await _api.SetQrDjAsync(on, null, null));
            ShowStatus(on
                ? (DjName.Trim().Length == 0 ? "The DJ" : DjName.Trim()) + " is taking requests: customers see it on the menu."
                : "The DJ isn't taking requests now.");
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    /// <summary>
    /// After a status change, the booth is reloaded from the server rather than the row being
    /// edited in place.
    /// </summary>
    private async Task DjStatusAsync(QrDjRow? row, string status)
    {
        if (row is null) return;
        try
        {
            await _api.SetQrDjStatusAsync(row.Request.Id, status);
            await LoadDjAsync();
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private async Task DjCollectAsync(QrDjRow? row, string method)
    {
        if (row is null) return;
        var how = method == "Cash" ? "in cash" : "by mobile money";
        // The confirmation says the money counts as the DJ's tip, not a sale. Cancelling records
        // nothing.
        if (!_dialogs.Confirm(
            $"Did {row.Request.Name} pay K{row.Request.Amount:N2} for the DJ {how}, with the bill?\n\n" +
            "It is recorded as the DJ's tip, not a sale." +
            (method == "Cash" ? " Give the cash to the DJ." : " The bar owes it to the DJ until it's paid out."),
            "Tip for the DJ")) return;
        try
        {
            await _api.CollectQrDjAsync(row.Request.Id, method);
            ShowStatus($"K{row.Request.Amount:N2} from {row.Request.Name} recorded as the DJ's tip.");
            await LoadDjAsync();
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }
}

// Tips for the performers.
public sealed partial class QrOrdersViewModel
{
    /// <summary>
    /// Works as a radio button: setting false is ignored, so unticking one option doesn't clear
    /// PerformerTips.
    /// </summary>
    public bool PerformerTipsBill
    {
        get => _performerTips == "Bill";
        set { if (value) PerformerTips = "Bill"; }
    }

    /// <summary>Tips for the performers: off, with the bill, or with the bill and mobile
    /// money straight to performers who gave a number.</summary>
    public string PerformerTips
    {
        get => _performerTips;
        set
        {
            // Raises all three radio properties, because each is computed from the one string.
            if (!SetField(ref _performerTips, value)) return;
            OnPropertyChanged(nameof(PerformerTipsOff));
            OnPropertyChanged(nameof(PerformerTipsBill));
            OnPropertyChanged(nameof(PerformerTipsDirect));
                // Saved only after the shop's tip settings are loaded. The message depends on the
                // stored value: "Bill", "BillOrDirect", or anything else for off.
                if (_tipsLoaded) _ = SaveAsync(new QrSettingsDto(PerformerTips: value),
                value switch
                {
                    "Bill" => "Performers' tips: with the bill. The bar collects them and pays the performers out.",
                    "BillOrDirect" => "Performers' tips: with the bill, or mobile money straight to performers who gave a number.",
                    _ => "No tips for performers."
                });
        }
    }
}

public sealed partial class QrOrdersViewModel
{
    public bool DjTips
    {
        get => _djTips;
        // Saved only when the value changes and the tip settings are loaded.
        set { if (SetField(ref _djTips, value) && _tipsLoaded) _ = SaveAsync(new QrSettingsDto(DjTips: value),
            value ? "Customers can tip the DJ." : "Tips for the DJ are off: customers can still request songs."); }
    }
    private bool _djTips = true;

    /// <summary>
    /// Starts at "Off" until ApplyTips sets the shop's value.
    /// </summary>
    private string _performerTips = "Off";
    public ObservableCollection<PerformerRow> Performers { get; } = [];
    public ObservableCollection<OwedPerson> Owed { get; } = [];

    public bool PerformerTipsOff
    {
        get => _performerTips == "Off";
        set { if (value) PerformerTips = "Off"; }
    }

    public bool PerformerTipsDirect
    {
        get => _performerTips == "BillOrDirect";
        set { if (value) PerformerTips = "BillOrDirect"; }
    }

    public bool HasPerformers => Performers.Count > 0;
    public bool NoPerformers => Performers.Count == 0;
    public bool HasOwed => Owed.Count > 0;

    public System.Windows.Input.ICommand PayOutCommand
        => _payOut ??= new RelayCommand(async p => { if (p is OwedPerson o) await PayOutAsync(o); });
    private System.Windows.Input.ICommand? _payOut;

    /// <summary>
    /// The guard is lowered around copying the shop's tip settings, so DjTips and PerformerTips
    /// don't save them back.
    /// </summary>
    private void ApplyTips(QrShopDto shop)
    {
        _tipsLoaded = false;
        DjTips = shop.DjTips;
        PerformerTips = shop.PerformerTips;
        _tipsLoaded = true;
    }
    private bool _tipsLoaded;

    /// <summary>The staff who perform, with their saved tip settings, then what the bar
    /// owes them.</summary>
    private async Task LoadPerformersAsync()
    {
        try
        {
            // Only staff marked as performing are listed. Their saved tip settings come from a
            // second call and are matched by user id.
            var people = (await _api.GetStaffPeopleAsync()).Where(p => p.Performs).ToList();
            var saved = await _api.GetQrPerformersAsync();
            Performers.Clear();
            foreach (var person in people)
            {
                var row = new PerformerRow(person);
                var s = saved.FirstOrDefault(h => h.UserId == person.Id);
                // A performer with no saved settings is shown as accepting tips, with no
                // mobile-money number.
                row.Load(s?.AcceptsTips ?? true, s?.MobileMoney);
                // Every change to a row is sent to the server at once, without being awaited.
                row.Changed += r => _ = SetAcceptsAsync(r);
                Performers.Add(row);
            }
        }
        catch (Exception ex) { ShowError("Could not load the performers. " + Describe(ex)); }
        // Raised even after a failed load, so the empty-list hints match the collection. The owed
        // list is then loaded in either case.
        OnPropertyChanged(nameof(HasPerformers));
        OnPropertyChanged(nameof(NoPerformers));
        await LoadOwedAsync();
    }

    private async Task SetAcceptsAsync(PerformerRow row)
    {
        try
        {
            // Sends the performer's id, name and tip choice. The status line repeats the choice.
            await _api.SetPerformerTipsAsync(row.Person.Id, row.Name, row.AcceptsTips);
            ShowStatus(row.AcceptsTips
                ? $"{row.Name} takes tips at their events."
                : $"{row.Name} doesn't take tips.");
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    /// <summary>The performers booked for the promo, or null when none is.</summary>
    private IReadOnlyList<QrPerformerDto>? BookedPerformers()
    {
        // A blank role is sent as null. An empty result becomes null, so a promo without bookings
        // sends no list.
        var list = Performers.Where(p => p.Booked)
            .Select(p => new QrPerformerDto(p.Person.Id, p.Name,
                p.Role.Trim().Length == 0 ? null : p.Role.Trim()))
            .ToList();
        return list.Count == 0 ? null : list;
    }

    private void ClearBooked()
    {
        // Called after a promo is added, so the next promo starts with nobody booked.
        foreach (var p in Performers) p.Booked = false;
    }

    private async Task LoadOwedAsync()
    {
        try
        {
            var tips = await _api.GetOwedTipsAsync();
            Owed.Clear();
            // Tips are grouped by user id and name, summed, counted and kept with their ids,
            // sorted by name. Example: two tips of 20 and 30 for one person give one row of 50,
            // count 2.
            foreach (var g in tips.GroupBy(t => (t.UserId, t.Name)).OrderBy(g => g.Key.Name))
                Owed.Add(new OwedPerson(g.Key.UserId, g.Key.Name, g.Sum(t => t.Amount),
                    g.Count(), [.. g.Select(t => t.Id)]));
        }
        catch { /* the tab still works without the list */ }
        OnPropertyChanged(nameof(HasOwed));
    }

    private async Task PayOutAsync(OwedPerson person)
    {
        if (!_dialogs.Confirm($"Pay {person.Name} K {person.Amount:N2} now?\n\n" +
            "Hand them the cash, then confirm. It's recorded as paid out, and they see it on their phone.",
            "Pay out tips")) return;
        try
        {
            // Sends the ids gathered in LoadOwedAsync, so just the tips listed in that row are
            // paid out. The list then reloads.
            await _api.PayOutTipsAsync(person.TipIds);
            ShowStatus($"K {person.Amount:N2} paid out to {person.Name}.");
            await LoadOwedAsync();
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }
}

/// <summary>Rewards and promotions: what the regulars return for.</summary>
public sealed partial class QrOrdersViewModel
{
    public System.Windows.Input.ICommand AddRewardCommand
        => _addReward ??= new RelayCommand(async _ => await AddRewardAsync());
    private System.Windows.Input.ICommand? _addReward;

    public System.Windows.Input.ICommand RemoveRewardCommand
        => _removeReward ??= new RelayCommand(async p =>
        {
            if (p is RewardDto r) await RemoveRewardAsync(r);
        });
    private System.Windows.Input.ICommand? _removeReward;

    public ObservableCollection<RewardDto> Rewards { get; } = [];

    public bool HasRewards => Rewards.Count > 0;

    private string _rewardName = "";
    /// <summary>
    /// The default threshold matches counting by visits. RewardByVisits resets it when the mode
    /// changes.
    /// </summary>
    private string _rewardThreshold = "10";
    private bool _rewardByVisits = true;
    private QrMenuItemDto? _rewardItem;

    /// <summary>The rule, said the way the regular will hear it.</summary>
    public string RewardName { get => _rewardName; set => SetField(ref _rewardName, value); }
    public string RewardThreshold { get => _rewardThreshold; set => SetField(ref _rewardThreshold, value); }

    public bool RewardByVisits
    {
        get => _rewardByVisits;
        set
        {
            // Raises the mirrored property and the label, then replaces the typed threshold with
            // that mode's default: 10 visits or 1000 spent.
            if (!SetField(ref _rewardByVisits, value)) return;
            OnPropertyChanged(nameof(RewardBySpend));
            OnPropertyChanged(nameof(RewardThresholdLabel));
            RewardThreshold = value ? "10" : "1000";
        }
    }

    public bool RewardBySpend
    {
        get => !_rewardByVisits;
        // Mirror of RewardByVisits, so two radio buttons can bind to one field.
        set => RewardByVisits = !value;
    }

    public string RewardThresholdLabel => _rewardByVisits
        ? "After how many visits (nights)?"
        : "After how much spent (K)?";

    /// <summary>What comes with it. Nothing chosen is a discount, said in words.</summary>
    public QrMenuItemDto? RewardItem
    {
        get => _rewardItem;
        set
        {
            // Choosing "nothing" (null) changes only the field. Choosing an item fills the name
            // only when it is still blank; a typed name is kept.
            if (!SetField(ref _rewardItem, value) || value is null) return;
            if (RewardName.Trim().Length == 0) RewardName = "Free " + value.Name;
        }
    }

    /// <summary>
    /// A new list on each read, with null first for "no item". It is raised after the menu loads.
    /// </summary>
    public IReadOnlyList<QrMenuItemDto?> RewardItems =>
        new QrMenuItemDto?[] { null }.Concat(MenuItems).ToList();

    private async Task LoadRewardsAsync()
    {
        try
        {
            ShowRewards(await _api.GetRewardsAsync());
            // Loads the menu only if the promo giveaway hasn't already loaded it.
            if (MenuItems.Count == 0) await LoadMenuAsync();
            OnPropertyChanged(nameof(RewardItems));
        }
        catch (Exception ex) { ShowError("Could not load the rewards. " + Describe(ex)); }
    }

    private void ShowRewards(IEnumerable<RewardDto> rewards)
    {
        Rewards.Clear();
        foreach (var r in rewards) Rewards.Add(r);
        OnPropertyChanged(nameof(HasRewards));
    }

    private async Task AddRewardAsync()
    {
        if (RewardName.Trim().Length == 0)
        {
            ShowError("What do they get? For example: Free Mosi, or 10% off the bill.");
            return;
        }
        // A leading "K" and thousands commas are removed before parsing. "K1,000" becomes "1000",
        // giving 1000. Zero, negatives and text are refused.
        if (!decimal.TryParse(RewardThreshold.Trim().Replace("K", "").Replace(",", ""),
                System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture,
                out var n) || n <= 0)
        {
            // The error reuses the label. For visits it reads "After how many visits (nights):
            // type a number."
            ShowError(RewardThresholdLabel.Replace("?", ": type a number."));
            return;
        }
        try
        {
            ShowRewards(await _api.AddRewardAsync(RewardName.Trim(),
                RewardByVisits ? "Visits" : "Spent", n, RewardItem?.Id));
            ShowStatus($"Reward added. Regulars see their progress on the menu page; the till shows it when it's ready.");
            // The threshold and the mode are kept for the next reward. Only the name and the item
            // are cleared.
            RewardName = "";
            RewardItem = null;
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private async Task RemoveRewardAsync(RewardDto reward)
    {
        // Nothing is removed unless confirmed.
        if (!_dialogs.Confirm($"Remove \"{reward.Rule}\"?\n\n" +
            "Rewards already given stay in the Regulars report.", "Rewards")) return;
        try { ShowRewards(await _api.RemoveRewardAsync(reward.Id)); }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }
}

/// <summary>The kitchen check and the money handed over to this screen.</summary>
public sealed partial class QrOrdersViewModel
{
    public string NoKitchenText => "Food and drinks can't be tracked apart yet: no menu category is set to " +
        "the Kitchen. In Bar setup → Kitchen & bar printing, set your food categories " +
        "(grills, meals, snacks…) to Kitchen and save. Customers then see their drinks and " +
        "their food move separately, and orders here get a Food button.";

    /// <summary>True when no station is the kitchen. Checked when the board starts.</summary>
    public bool NoKitchen => _noKitchen;
    private bool _noKitchen;

    private async Task CheckKitchenAsync()
    {
        try
        {
            var stations = await _api.GetStationsAsync();
            // The kitchen is missing when no station is named "Kitchen", in any letter case.
            _noKitchen = !stations.Any(s => string.Equals(s.Station, "Kitchen", StringComparison.OrdinalIgnoreCase));
        }
        catch { _noKitchen = false; /* no answer means don't nag */ }
        OnPropertyChanged(nameof(NoKitchen));
    }

    public bool HasMoneyComing => MoneyComing.Count > 0;
    /// <summary>
    /// Starts at the default value, so the first LoadMoneyAsync always fetches the floor.
    /// </summary>
    private DateTimeOffset _floorLoadedAt;

    public System.Windows.Input.ICommand MoneyReceivedCommand
        => _moneyReceivedCommand ??= new RelayCommand(async p =>
            await AnswerMoneyAsync(p as MoneyComingRow, ok: true));
    private System.Windows.Input.ICommand? _moneyReceivedCommand;

    public System.Windows.Input.ICommand MoneyQueryCommand
        => _moneyQueryCommand ??= new RelayCommand(async p =>
            await AnswerMoneyAsync(p as MoneyComingRow, ok: false));
    private System.Windows.Input.ICommand? _moneyQueryCommand;

    public ObservableCollection<MoneyComingRow> MoneyComing { get; } = [];
    /// <summary>
    /// Used as the lateness limit for handovers until the floor answer replaces it.
    /// </summary>
    private int _lateMinutes = 5;

    private async Task LoadMoneyAsync()
    {
        try
        {
            // The floor is fetched at most once every 5 minutes, while handovers are fetched on
            // every call.
            if (DateTimeOffset.Now - _floorLoadedAt > TimeSpan.FromMinutes(5))
            {
                var floor = await _api.GetFloorAsync();
                _lateMinutes = floor.HandoverMinutes;
                _floorLoadedAt = DateTimeOffset.Now;
            }
            var incoming = await _api.GetHandoversToMeAsync();
            MoneyComing.Clear();
            // Lists handovers that are still open (sent, or queried and not settled), oldest
            // first, each judged against the current lateness limit.
            foreach (var h in incoming.Where(h => h.Status is "Sent" or "Queried")
                .OrderBy(h => h.SentAt))
                MoneyComing.Add(new MoneyComingRow(h, _lateMinutes));
            OnPropertyChanged(nameof(HasMoneyComing));
        }
        catch { /* the board still works without this panel */ }
    }

    private async Task AnswerMoneyAsync(MoneyComingRow? row, bool ok)
    {
        if (row is null) return;
        string? note = null;
        // A query needs a note. Cancelling the dialog returns before anything is sent.
        if (!ok)
        {
            note = _dialogs.AskText($"{row.Handover.FromName}: K {row.Handover.Amount:N2}",
                "What doesn't match? e.g. \"I counted K140\" or \"No SMS for this ID\":",
                "", true, okText: "Send");
            if (note is null) return;
        }
        try
        {
            await _api.AnswerHandoverAsync(row.Handover.Id, ok, note);
            ShowStatus(ok ? $"{row.OkText}: K {row.Handover.Amount:N2} from {row.Handover.FromName}."
                : $"Sent to {row.Handover.FromName}: {note}");
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
        // Reloads even after a failed answer, so the panel shows the server's current state.
        await LoadMoneyAsync();
    }
}
