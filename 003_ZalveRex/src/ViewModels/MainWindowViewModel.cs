/*
 * Builds the main window's state. It works out which section names the user sees from their role,
 * the business rules and which optional feature view models were passed in. It wires events from
 * other sections so they can switch the window to Sales or Purchases, and it loads a section's
 * view model each time that section is navigated to. Order matters in the constructor: Sections is
 * trimmed and extended first, NavigateCommand is created afterwards, and the last call picks the
 * start section from the finished list. CurrentSection drives SectionDescription and sidebar
 * visibility through PropertyChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;
using ZalveRex.Views;

namespace ZalveRex.ViewModels;

public sealed class MainWindowViewModel : INotifyPropertyChanged
{
    private ICommand? _toggleMenuCommand;
    /// <summary>
    /// The default list and its order. The admin branch inserts in front of "Settings", which is
    /// still in the list at that point. Later steps place entries relative to "Inventory",
    /// "Quotations" or "Sales".
    /// </summary>
    public ObservableCollection<string> Sections { get; } = new()
    {
        "Dashboard", "Sales", "Quotations", "Products", "Categories", "Taxes", "Inventory",
        "Purchases", "Suppliers", "Customers", "Reports", "Settings"
    };

    public MainWindowViewModel(string businessName, ProductsViewModel products, CategoriesViewModel categories,
        SalesViewModel sales, InventoryViewModel inventory, CustomersViewModel customers,
        ReportsViewModel reports, TaxesViewModel taxes, QuotationsViewModel quotations,
        SettingsViewModel settings, DashboardViewModel dashboard, PurchasesViewModel purchases,
        SuppliersViewModel suppliers, ShopsViewModel shops, ShopSession shopSession,
        IDialogService dialogs, AuthSession auth, AuthApiClient authApi, UsersViewModel users,
        LicenceViewModel licence, BarSetupViewModel? barSetup = null, FloorReportsViewModel? floorReports = null,
        JobCardsViewModel? jobCards = null, ExpiryViewModel? expiry = null)
    {
        JobCards = jobCards;
        Expiry = expiry;
        BarSetup = barSetup;
        FloorReports = floorReports;
        Shops = shops;
        Licence = licence;
        Shop = shopSession;
        Users = users;
        Auth = auth;
        // Each insert lands just before Settings and pushes Settings right, so insertion order is
        // kept. For example, [..., Reports, Settings] becomes [..., Reports, Shops, Users,
        // Positions, Settings]. Licence goes after Settings, at the very end.
        if (auth.IsAdmin)
        {
            if (shopSession.IsAvailable)
                Sections.Insert(Sections.IndexOf("Settings"), "Shops");
            Sections.Insert(Sections.IndexOf("Settings"), "Users");
            Sections.Insert(Sections.IndexOf("Settings"), "Positions");
            if (barSetup is not null)
                Sections.Insert(Sections.IndexOf("Settings"), "Bar setup");
            if (floorReports is not null)
                Sections.Insert(Sections.IndexOf("Inventory") + 1, "Floor reports");
            Sections.Add("Licence");
        }
        else if (auth.UsesBackOffice)
        {
            // An admin gets every section. Anyone else gets only what they may do.
            foreach (var section in Sections.ToList())
                if (!AllowedSectionFor(section)) Sections.Remove(section);
            if (floorReports is not null)
            {
                var at = Sections.IndexOf("Inventory");
                // If Inventory was removed for lack of the Stock permission, IndexOf gives -1 and
                // the entry goes at the end instead.
                Sections.Insert(at < 0 ? Sections.Count : at + 1, "Floor reports");
            }
        }
        else
        {
            // A till-only user gets exactly these two sections. Quotations may still be removed
            // just below.
            Sections.Clear();
            Sections.Add("Sales");
            Sections.Add("Quotations");
        }
        // Runs after all three branches, so it also applies to admins.
        if (!BusinessRules.QuotationsEnabled)
            Sections.Remove("Quotations");
        // Job cards appear only alongside Sales. They go after Quotations when that is shown,
        // otherwise after Sales. For example, a till-only user with quotations disabled gets
        // [Sales, Job cards].
        if (jobCards is not null && Sections.Contains("Sales"))
        {
            var at = Sections.Contains("Quotations") ? Sections.IndexOf("Quotations") : Sections.IndexOf("Sales");
            Sections.Insert(at + 1, "Job cards");
            // Sets CurrentSection directly rather than through NavigateCommand. It awaits the
            // till's load before loading the job card into it. Sales is assigned later in the
            // constructor; the handler reads it only when the event fires.
            jobCards.InvoiceRequested += async job =>
            {
                CurrentSection = "Sales";
                await Sales.LoadAsync();
                await Sales.LoadJobCardAsync(job);
            };
        }
        // A till-only user has no back office to add Expiry to, whatever the count of sections.
        if (expiry is not null && (auth.IsAdmin || auth.UsesBackOffice)) // only where there are back-office sections
        {
            var at = Sections.IndexOf("Inventory");
            // Same fallback as Floor reports: after Inventory when present, otherwise at the end.
            Sections.Insert(at < 0 ? Sections.Count : at + 1, "Expiry");
        }
        // Done last, so Taxes is removed for admins too when the business doesn't show tax.
        if (!BusinessRules.ShowsTax)
            Sections.Remove("Taxes");
        LogoutCommand = new RelayCommand(_ => LogoutRequested?.Invoke());
        HelpCommand = new RelayCommand(_ => dialogs.ShowHelp());
        ChangePasswordCommand = new RelayCommand(_ => dialogs.AskPassword("Change my password", "Change the password of " + auth.User?.DisplayName + ".", true,
            (current, newPassword) => authApi.ChangePasswordAsync(current, newPassword)));
        ChangeShopCommand = new RelayCommand(_ =>
        {
            var choice = dialogs.PickFromList("Choose the shop to work in", shopSession.AvailableChoices, c => c.Text);
            // Switches only when a choice came back and it differs from the current shop.
            if (choice is not null && choice.Id != shopSession.Current?.Id) shopSession.Use(choice.Shop);
        });
        // Re-executes navigation to the current section. The setter returns early because the name
        // is unchanged, but the section's LoadAsync still runs, which reloads it after the shop
        // changes. This depends on NavigateCommand having been assigned by the time the event
        // fires.
        shopSession.ShopChanged += () => NavigateCommand.Execute(CurrentSection);
        Purchases = purchases;
        Suppliers = suppliers;
        suppliers.OpenPurchaseRequested += async id =>
        {
            CurrentSection = "Purchases";
            await Purchases.OpenPurchaseAsync(id);
        };
        Settings = settings;
        Dashboard = dashboard;
        dashboard.NavigateRequested += (section, startNew) =>
        {
            // Navigates first, then opens a new product form only when the dashboard asked for
            // Products with startNew set.
            NavigateCommand.Execute(section);
            if (section == "Products" && startNew) Products.NewProductCommand.Execute(null);
        };
        Taxes = taxes;
        Quotations = quotations;
        quotations.LoadIntoTillRequested += async quotation =>
        {
            CurrentSection = "Sales";
            await Sales.LoadAsync();
            await Sales.LoadQuotationAsync(quotation);
        };
        BusinessName = businessName;
        Products     = products;
        Categories   = categories;
        Sales        = sales;
        Inventory    = inventory;
        Customers    = customers;
        Reports      = reports;
        NavigateCommand = new RelayCommand(parameter =>
        {
            // Names not in Sections are ignored, so a hidden section can't be reached through this
            // command. Every accepted call starts a load, even when the section is already
            // current. Loads are fire-and-forget, so the command returns before they finish.
            if (parameter is not string target || !Sections.Contains(target)) return;
            CurrentSection = target;
            if (target == "Products")   _ = Products.LoadAsync();
            if (target == "Categories") _ = Categories.LoadAsync();
            if (target == "Sales")      _ = Sales.LoadAsync();
            if (target == "Inventory")  _ = Inventory.LoadAsync();
            if (target == "Purchases")  _ = Purchases.LoadAsync();
            if (target == "Suppliers")  _ = Suppliers.LoadAsync();
            if (target == "Customers")  _ = Customers.LoadAsync();
            if (target == "Reports")    _ = Reports.LoadAsync();
            if (target == "Taxes")      _ = Taxes.LoadAsync();
            if (target == "Quotations") _ = Quotations.LoadAsync();
            if (target == "Users")      _ = Users.LoadAsync();
            if (target == "Positions")  _ = Users.Positions.LoadAsync();
            if (target == "Shops")      _ = Shops.LoadAsync();
            if (target == "Settings")   _ = Settings.LoadAsync();
            if (target == "Dashboard")  _ = Dashboard.LoadAsync();
            if (target == "Licence") { _ = Licence.LoadAsync(); _ = Licence.LoadReferralAsync(); }
            if (target == "Bar setup" && BarSetup is not null) _ = BarSetup.LoadAsync();
            if (target == "Job cards" && JobCards is not null) _ = JobCards.LoadAsync();
            if (target == "Floor reports" && FloorReports is not null) _ = FloorReports.LoadAsync();
            if (target == "Expiry" && Expiry is not null) _ = Expiry.LoadAsync();
        });
        // Starts the licence load during construction without awaiting it.
        Licence.LoadAsync();
        OpenLicenceCommand = new RelayCommand(_ => NavigateCommand.Execute("Licence"));
        // Whoever works alone starts on their till; everyone else on the dashboard.
        NavigateCommand.Execute(Sections.Contains("Dashboard") ? "Dashboard" : (Sections.Contains("Sales") ? "Sales" : Sections.FirstOrDefault() ?? "Sales"));
    }

    /// Raised when the person who opened the till chooses Log out.
    public event Action? LogoutRequested;

    /// Who is signed in.
    public AuthSession Auth { get; }

    /// True where there are back-office sections to pick.
    public bool ShowSidebar => Auth.UsesBackOffice;

    /// True where there is no back office, so the top tabs are the way through the business.
    public bool ShowTopTabs => !Auth.UsesBackOffice;

    // The sections menu, shown in the full window and hidden in till mode.
    public bool SidebarVisible => ShowSidebar && _menuOpen;
    /// <summary>
    /// Created on first use. The toggle only changes the flag; the next section change sets it
    /// again.
    /// </summary>
    public ICommand ToggleMenuCommand => _toggleMenuCommand ??= new RelayCommand(_ =>
    {
        _menuOpen = !_menuOpen;
        OnPropertyChanged(nameof(SidebarVisible));
    });

    // Who is signed in, and their role.
    public string UserText
    {
        // Empty when nobody is signed in, otherwise "name · role".
        get { var u = Auth.User; return u is null ? "" : $"{u.DisplayName} · {u.RoleText}"; }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public UsersViewModel Users { get; }
    public LicenceViewModel Licence { get; }
    public UpdateBannerViewModel? Updates { get; set; }
    public ICommand OpenLicenceCommand { get; }
    public FloorReportsViewModel? FloorReports { get; }
    public JobCardsViewModel? JobCards { get; }
    public ExpiryViewModel? Expiry { get; }
    public BarSetupViewModel? BarSetup { get; }
    public ICommand LogoutCommand { get; }
    public ICommand HelpCommand { get; }
    private ICommand? _aboutCommand;
    /// <summary>
    /// Opens a modal About window owned by the main window when one exists. It passes the optional
    /// update banner, which may be null.
    /// </summary>
    public ICommand AboutCommand => _aboutCommand ??= new RelayCommand(_ =>
        new AboutWindow(Updates, BusinessRules.BusinessType, BusinessName) { Owner = Application.Current?.MainWindow }.ShowDialog());
    public ICommand ChangePasswordCommand { get; }
    public string BusinessName { get; }
    public ProductsViewModel Products { get; }
    public CategoriesViewModel Categories { get; }
    public SalesViewModel Sales { get; }
    public InventoryViewModel Inventory { get; }
    public CustomersViewModel Customers { get; }
    public PurchasesViewModel Purchases { get; }
    public SuppliersViewModel Suppliers { get; }
    public ReportsViewModel Reports { get; }
    public TaxesViewModel Taxes { get; }
    public QuotationsViewModel Quotations { get; }
    public SettingsViewModel Settings { get; }
    public ShopsViewModel Shops { get; }
    /// Which shop the till is recording sales in.
    public ShopSession Shop { get; }
    public ICommand ChangeShopCommand { get; }
    public DashboardViewModel Dashboard { get; }

    private string _currentSection = "";
    /// <summary>
    /// The menu starts open; the CurrentSection setter recomputes it on every change.
    /// </summary>
    private bool _menuOpen = true;

    public string CurrentSection
    {
        get => _currentSection;
        private set
        {
            // Re-selecting the current section leaves the menu flag alone and raises no events.
            if (_currentSection == value) return;
            _currentSection = value;
            // The menu is open everywhere but at the till.
            _menuOpen = value != "Sales";
            OnPropertyChanged();
            OnPropertyChanged(nameof(SectionDescription));
            OnPropertyChanged(nameof(SidebarVisible));
        }
    }

    public ICommand NavigateCommand { get; }

    /// <summary>
    /// Names without an entry, such as Floor reports and Expiry, give an empty description.
    /// </summary>
    public string SectionDescription => CurrentSection switch
    {
        "Dashboard"  => "Your business at a glance.",
        "Sales"      => "Create sales and process payments.",
        "Products"   => "Manage products, prices and barcodes.",
        "Categories" => "Manage product categories.",
        "Taxes"      => "Tax rates applied to products.",
        "Quotations" => "Saved quotations.",
        "Job cards"  => "Quotes for a car's parts and labour, approved, then invoiced at the till.",
        "Settings"   => "Business details, logo, receipt printer and online services.",
        "Users"      => "Who can sign in, their position, and extra permissions for a while.",
        "Positions"  => "The jobs in the business and what each may do.",
        "Shops"      => "The business's other shops (branches).",
        "Inventory"  => "Track stock levels and movements.",
        "Customers"  => "Manage customer records.",
        "Purchases"  => "Stock bought from suppliers, and payments to them.",
        "Suppliers"  => "Manage suppliers and what we owe them.",
        "Reports"    => "Review sales and business performance.",
        "Licence"    => "Your ZalveRex licence.",
        "Bar setup"  => "Tables, happy hour, tots from bottles, and kitchen and bar printing.",
        _            => string.Empty,
    };

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// A back-office section and the permission in it.
    private bool AllowedSectionFor(string section) => section switch
    {
        "Dashboard" or "Reports" => Auth.Has("Reports"),
        "Sales" or "Quotations"  => Auth.Has("Sell"),
        "Categories" or "Products" => Auth.Has("Products"),
        "Inventory"              => Auth.Has("Stock"),
        "Purchases" or "Suppliers" => Auth.Has("Purchases"),
        "Customers"              => Auth.Has("Customers"),
        _                        => false,
    };
}
