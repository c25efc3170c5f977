using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using ZalveRex.Contracts;
using ZalveRex.Net;
using ZalveRex.Services;
using ZalveRex.ViewModels;
using ZalveRex.Views;
using QuestPDF.Infrastructure;

namespace ZalveRex;

public partial class App : Application
{
    // The server's name in the Windows notification area, on a computer with the server on it.
    private ServerTray? _tray;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Running: only one at a time. A second launch asks the one running to come to the
        // front instead of starting another.
        bool minimise = e.Args.Any(a => string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase));
        // Another running copy is handed "--tray" or the --api address, and Claim returning false
        // means that copy keeps running and this one ends here.
        if (!SingleInstance.Claim(minimise ? "--tray" : ApiFromArguments(e.Args)))
        {
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, args) =>
        {
            // Marking the exception handled keeps the app running after a screen error; it is
            // logged first, then shown.
            args.Handled = true;
            ErrorLog.Write("Screen", args.Exception);
            ErrorLog.Show(args.Exception);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            ErrorLog.Write("Background task", args.Exception);
            // Marking it observed stops an unawaited task's failure from being raised again.
            args.SetObserved();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            ErrorLog.Write("Fatal", args.ExceptionObject as Exception);
        // Closing the sign-in window (the screen that appears after the splash) must not end
        // the app: there is no main window yet. The app ends only when told to.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        if (minimise)
        {
            // The link put here at installation, on a computer that keeps the server: it
            // appears beside the clock, the server running quietly behind it. On a till, or
            // where the server was set up apart, there is nothing to show.
            if (ComputerRole.IsTill || !ServerControl.IsInstalledHere)
            {
                Shutdown();
                return;
            }
            try { _tray = new ServerTray(ReadApiBaseUrl()); }
            catch (Exception error) { ErrorLog.Write("Tray", error); Shutdown(); }
            // With explicit shutdown mode set above, the app stays alive with only the tray icon
            // until something calls Shutdown.
            return;
        }

        // Set before any PDF is produced, since every later screen may create documents.
        QuestPDF.Settings.License = LicenseType.Community;

        var splash = new SplashWindow();
        splash.Show();

        try
        {
            AdvertFeed.FeedUrl = ReadSetting("Adverts", "FeedUrl");

            // A till in a copy of the program first asks which computer to connect to. After
            // which it's the main computer that is talked to, exactly as if it was read from
            // appsettings.json.
            string apiBase;
            HttpClient httpClient;
            if (ComputerRole.IsTill)
            {
                var pairing = await ConnectTillAsync(splash);
                if (pairing is null)
                {
                    // The splash may already have been closed while pairing, so it is closed only
                    // if still loaded.
                    if (splash.IsLoaded) splash.Close();
                    Shutdown();
                    return;
                }
                apiBase = pairing.BaseUrl;
                httpClient = ApiHttpClientFactory.CreateForTill(pairing);
            }
            else
            {
                apiBase = ApiFromArguments(e.Args) ?? ReadApiBaseUrl();
                httpClient = ApiHttpClientFactory.Create(apiBase);
            }
            var setupApi = new SetupApiClient(httpClient);

            splash.SetStatus("Connecting to server...");
            var status = await GetSetupStatusAsync(setupApi, apiBase, splash);
            // A null status means the user declined to retry, so the app ends.
            if (status is null) { splash.Close(); Shutdown(); return; }

            if (!status.IsConfigured)
            {
                splash.Hide();
                // Repeats until the setup window returns a configured status, or the user gives up
                // on both setup and restore.
                while (!status.IsConfigured)
                {
                    var setup = new SetupWindow(new SetupViewModel(setupApi));
                    var result = setup.ShowDialog();
                    if (result == true && setup.ViewModel.Result is not null)
                    {
                        status = setup.ViewModel.Result;
                        break;
                    }

                    // Entering the details may be skipped, in order first to bring back the shop's
                    // data from an earlier computer.
                    if (!setup.WantsRestore) { Shutdown(); return; }

                    var restored = RestoreBackupWindow.Run(new BackupApiClient(httpClient));
                    if (restored is null) continue;       // didn't go ahead after all; enter the details

                    // After a restore the server is asked again, since the restored data may
                    // already make it configured.
                    var afterRestore = await GetSetupStatusAsync(setupApi, apiBase, splash);
                    if (afterRestore is null) { Shutdown(); return; }
                    status = afterRestore;
                    // GetSetupStatusAsync can show the splash again, so it is hidden before the
                    // next setup window opens.
                    splash.Hide();
                }

                splash.Show();
            }

            var authApi = new AuthApiClient(httpClient);
            var session = new AuthSession(httpClient);
            string? notice = null;

            // Each pass is one sign-in and one session. The loop is left only through Shutdown, so
            // signing out leads back to the sign-in window.
            while (true)
            {
                var login = await SignInAsync(authApi, status, splash, notice);
                if (login is null) { Shutdown(); return; }

                session.SignIn(login);
                RememberUsername(login.User.Username);
                if (splash.IsLoaded) { splash.SetStatus("Opening ZalveRex..."); splash.Show(); }

                var reason = await RunSessionAsync(httpClient, status, session, authApi, splash);
                // After the first session the splash is closed for good, and IsLoaded is false on
                // every later pass.
                if (splash.IsLoaded) splash.Close();

                // Closing the main window signs out on the server, as a best effort, and ends the
                // app.
                if (reason == SessionEnd.Closed)
                {
                    try { await authApi.LogoutAsync(); } catch { /* the session ended anyway */ }
                    Shutdown();
                    return;
                }

                if (reason == SessionEnd.LoggedOut)
                {
                    try { await authApi.LogoutAsync(); } catch { /* the session ended anyway */ }
                    notice = null;
                }
                else
                {
                    // An expired session makes no logout call; the next sign-in window shows this
                    // notice instead.
                    notice = "Your session has ended. Please sign in again.";
                }
                // Runs after every session, so the next sign-in starts without the previous user's
                // details.
                session.SignOut();
            }
        }
        catch (Exception error)
        {
            if (splash.IsLoaded) splash.Close();
            MessageBox.Show(
                "ZalveRex could not start.\n\n" + error.Message,
                "ZalveRex", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        // Releasing the claim lets a later launch run instead of handing itself off to this
        // closing copy.
        SingleInstance.Release();
        base.OnExit(e);
    }

    /// <summary>Finds the main computer on the shop's network and confirms the till's key with it.
    /// The last pairing is used again, and if that one fails, the pairing is forgotten and
    /// asked for again.</summary>
    private static async Task<TillPairing?> ConnectTillAsync(SplashWindow splash)
    {
        string? notice = null;
        while (true)
        {
            var pairing = TillPairingStore.Load();
            if (pairing is null)
            {
                splash.Hide();
                var window = new TillPairingWindow(notice);
                // Cancelling the pairing window gives null, which ends the app.
                if (!(window.ShowDialog() == true && window.Pairing is not null)) return null;
                splash.Show();
                // A pairing just entered is returned without the probe below.
                return window.Pairing;
            }

            splash.SetStatus("Connecting to the main computer...");
            // The returned pairing replaces the stored one for the rest of this pass.
            pairing = await TillConnector.FindMainComputerAsync(pairing);

            // The probe client lasts only for this pass and is disposed before the loop runs
            // again.
            using var probe = ApiHttpClientFactory.CreateForTill(pairing);
            var state = await TillConnector.CheckPairingAsync(probe);
            if (state == TillConnector.PairingState.Paired) return pairing;

            if (state == TillConnector.PairingState.SwitchedOff)
            {
                // A till switched off isn't forgotten: when it's switched on again, it works
                // at once, with nothing re-entered.
                splash.Hide();
                MessageBox.Show(
                    "This till has been switched off on the main computer.\n\n" +
                    "To use it, an administrator switches it on again on the main computer: " +
                    "Settings > Tills.",
                    "ZalveRex", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }

            // Any state other than Ok or SwitchedOff forgets the pairing. The next pass then finds
            // nothing stored and opens the pairing window with this notice.
            TillPairingStore.Delete();
            notice = "This till is no longer paired with the main computer. Pair it again.";
        }
    }

    /// <summary>Asks for a username and password. While this is showing, the splash steps
    /// aside: otherwise the sign-in window would be shown on top of it, hiding what was being
    /// asked for.</summary>
    private static async Task<LoginResultDto?> SignInAsync(
        AuthApiClient authApi, SetupStatusDto status, Window splash, string? notice)
    {
        // Starts as true, so a failed check never puts the sign-in window into first-user mode.
        bool hasUsers = true;
        try
        {
            var auth = await authApi.GetStatusAsync();
            hasUsers = auth.HasUsers;
        }
        catch { /* if this can't be checked, signing in goes as usual */ }

        if (splash.IsLoaded) splash.Hide();
        var window = new LoginWindow(authApi, status.BusinessName ?? "", !hasUsers, LastUsername());
        if (notice is not null) window.ErrorText.Text = notice;
        return window.ShowDialog() == true ? window.Result : null;
    }

    /// <summary>Builds the screens for one sign-in and shows them. Returns why the session
    /// ended: by closing, by signing out, or because the session expired.</summary>
    private async Task<SessionEnd> RunSessionAsync(
        HttpClient httpClient, SetupStatusDto status, AuthSession auth, AuthApiClient authApi, SplashWindow splash)
    {
        var productsApi = new ProductsApiClient(httpClient);
        var categoriesApi = new CategoriesApiClient(httpClient);
        var customersApi = new CustomersApiClient(httpClient);
        var salesApi = new SalesApiClient(httpClient);
        var quotationsApi = new QuotationsApiClient(httpClient);
        var taxCategoriesApi = new TaxCategoriesApiClient(httpClient);
        var dialogs = new DialogService();
        var settingsApi = new SettingsApiClient(httpClient);
        var suppliersApi = new SuppliersApiClient(httpClient);
        var purchasesApi = new PurchasesApiClient(httpClient);
        var productImageCache = new ProductImageCache(new ProductImagesApiClient(httpClient));

        // Business type name and code separately: the screens compare the code.
        var profile = new BusinessProfile(status.BusinessName ?? "", status.BusinessType ?? "");

        // The selling options, after a login: the screens read them from here, not from
        // the settings each time. Always fetched, so a setting changed since the last login
        // shows its current value.
        BusinessRules.BusinessType = profile.BusinessType;
        // The setup status supplies the values first; they remain if the fresh fetch below fails.
        BusinessRules.QuotationsEnabled = status.QuotationsEnabled;
        BusinessRules.CustomerCreditAllowed = status.CustomerCreditAllowed;
        BusinessRules.TaxStatus = status.TaxStatus;
        BusinessRules.BarFocus = status.BarFocus;
        try
        {
            var selling = await settingsApi.GetSellingAsync();
            BusinessRules.QuotationsEnabled = selling.QuotationsEnabled;
            BusinessRules.CustomerCreditAllowed = selling.CustomerCreditAllowed;
            BusinessRules.TaxStatus = selling.TaxStatus;
            BusinessRules.BarFocus = selling.BarFocus;
        }
        catch { /* the earlier values stand */ }

        // While it isn't known whether tax applies, an administrator signing in is asked how
        // the business is registered.
        if (auth.IsAdmin && BusinessRules.TaxStatus == "NotSet")
        {
            // The splash's visibility is remembered so it is shown again only if it was showing.
            bool wasVisible = splash.IsLoaded && splash.IsVisible;
            if (wasVisible) splash.Hide();

            var taxPick = new PickListWindow("How is the business registered with ZRA? (it decides whether tax is charged)",
                TaxStatuses.Choices.Select(c => new PickListItem(c.Item1, c.Item2)).ToList())
            { WindowStartupLocation = WindowStartupLocation.CenterScreen };
            if (taxPick.ShowDialog() == true && taxPick.Chosen?.Value is string chosen)
            {
                try
                {
                    // Only the tax status is given; the nulls leave the other selling options
                    // unchanged.
                    var saved = await settingsApi.SaveSellingAsync(null, null, null, null, null, chosen);
                    // The value saved by the server is used, not the one picked.
                    BusinessRules.TaxStatus = saved.TaxStatus;
                    if (!string.IsNullOrEmpty(saved.Message))
                        MessageBox.Show(saved.Message, "Tax registration",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception error)
                {
                    MessageBox.Show(
                        "Could not save it: " + error.Message +
                        " Set it later in Settings → Business.",
                        "Tax registration", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            if (wasVisible) splash.Show();
        }

        // The business's logo. Failures are ignored; a picture problem mustn't keep anyone out.
        try
        {
            profile.Logo = await settingsApi.GetLogoAsync();
        }
        catch { /* nothing else to show */ }

        // The licence this business holds.
        var licenceApi = new LicenceApiClient(httpClient);
        // If the licence can't be read, the profile keeps whatever it held before.
        try { profile.ApplyLicence(await licenceApi.GetAsync()); }
        catch { /* without a known limit, say nothing */ }

        var shopsApi = new ShopsApiClient(httpClient);
        var shopSession = new ShopSession(httpClient, shopsApi, profile);
        // Which shops may be worked in depends on the sign-in.
        shopSession.MayUse = auth.MayUseShop;
        try { await shopSession.LoadAsync(); }
        catch { /* if the shops can't be read, the till simply isn't shop-limited */ }

        // The shop to work in: the only one there is, or the one chosen where this sign-in
        // may use several.
        var choices = shopSession.AvailableChoices;
        // With no choices, or several, this starts as null.
        var chosenShop = choices.Count == 1 ? choices[0] : null;

        if (shopSession.IsMultiShop && choices.Count > 1)
        {
            bool wasVisible = splash.IsLoaded && splash.IsVisible;
            if (wasVisible) splash.Hide();

            var pick = new PickListWindow("Choose the shop to work in",
                choices.Select(c => new PickListItem(c, c.Text)).ToList())
            { WindowStartupLocation = WindowStartupLocation.CenterScreen };
            // Cancelling the pick falls back to the first choice, so a multi-shop sign-in always
            // works in some shop.
            chosenShop = pick.ShowDialog() == true ? pick.Chosen?.Value as ShopChoice : choices[0];

            if (wasVisible) splash.Show();
        }
        // Null when there are no choices, which leaves the session not tied to one shop.
        shopSession.Use(chosenShop?.Shop);

        // Decides which menu the operator is offered. Set before anything is built.
        UserRoles.IsBar = profile.BusinessType == "BarRestaurant";
        UserRoles.IsSupermarket = BusinessTypes.IsRetail(profile.BusinessType);
        UserRoles.IsPharmacy    = profile.BusinessType == "Pharmacy";
        UserRoles.IsAutoShop    = profile.BusinessType == "AutoShop";

        var barApi = profile.BusinessType == "BarRestaurant"
            ? new BarApiClient(httpClient)
            : null;
        var pharmacyApi = profile.BusinessType == "Pharmacy"
            ? new PharmacyApiClient(httpClient)
            : null;
        var salesViewModel = new SalesViewModel(productsApi, customersApi, salesApi, quotationsApi, dialogs, profile, productImageCache)
        {
            ServedByText = "Serving: " + auth.User?.DisplayName,
            MobileMoney = new MobileMoneyApiClient(httpClient),
            Pharmacy = pharmacyApi,
            MayDiscount = auth.Has("Discount"),
        };
        if (barApi is not null) salesViewModel.EnableBar(barApi, auth.Has("VoidTabItems"));
        var autoShopApi = profile.BusinessType == "AutoShop"
            ? new AutoShopApiClient(httpClient)
            : null;
        if (autoShopApi is not null) salesViewModel.EnableAutoShop(autoShopApi);
        var productsViewModel = new ProductsViewModel(productsApi, new VehiclesApiClient(httpClient), categoriesApi, taxCategoriesApi, dialogs,
            status.BusinessType ?? "", new ReportsApiClient(httpClient), profile, purchasesApi, productImageCache, shopSession)
        { Pharmacy = pharmacyApi };
        var categoriesViewModel = new CategoriesViewModel(categoriesApi);
        var inventoryViewModel = new InventoryViewModel(new InventoryApiClient(httpClient));
        var customersViewModel = new CustomersViewModel(customersApi, salesApi);
        var reportsViewModel = new ReportsViewModel(new ReportsApiClient(httpClient),
            dialogs, profile, categoriesApi, new InventoryApiClient(httpClient), productsApi, shopSession);
        var taxesViewModel = new TaxesViewModel(taxCategoriesApi);
        var quotationsViewModel = new QuotationsViewModel(quotationsApi, dialogs, profile);
        var settingsViewModel = new SettingsViewModel(settingsApi, new PhoneLinkApiClient(httpClient), dialogs, profile)
        {
            Tills = new TillsSettingsViewModel(new TillsApiClient(httpClient), dialogs),
        };
        settingsViewModel.Backup = new BackupSettingsViewModel(new BackupApiClient(httpClient), auth.User?.Username);
        settingsViewModel.Fiscal = new FiscalViewModel(new FiscalApiClient(httpClient));
        settingsViewModel.MobileMoney = new MobileMoneySettingsViewModel(new MobileMoneyApiClient(httpClient));
        var dashboardViewModel = new DashboardViewModel(new ReportsApiClient(httpClient), new InventoryApiClient(httpClient), salesApi, profile.Name, profile.BusinessType);
        var purchasesViewModel = new PurchasesViewModel(purchasesApi, suppliersApi, productsApi, dialogs, profile);
        var suppliersViewModel = new SuppliersViewModel(suppliersApi, purchasesApi, dialogs, profile, shopSession);
        var shopsViewModel = new ShopsViewModel(shopsApi, shopSession);
        var usersViewModel = new UsersViewModel(new UsersApiClient(httpClient), new PositionsApiClient(httpClient), shopSession, dialogs);
        var licenceViewModel = new LicenceViewModel(licenceApi, profile);
        BarSetupViewModel? barSetup = null;
        // Bar setup is offered only to administrators of a bar business.
        if (barApi is not null && auth.IsAdmin)
        {
            // The starting set of locations, sections and stations, and the menu to go with it.
            barSetup = new BarSetupViewModel(barApi, productsApi, categoriesApi, dialogs);
            barSetup.BusinessName = profile.Name;
        }
        FloorReportsViewModel? floorReports = null;
        // Floor reports are left out for bars, even when the sign-in has the right.
        if (profile.BusinessType != "BarRestaurant"
            && auth.Has("ApproveFloorReports"))
        {
            floorReports = new FloorReportsViewModel(new FloorApiClient(httpClient));
        }
        JobCardsViewModel? jobCards = null;
        if (autoShopApi is not null)
        {
            jobCards = new JobCardsViewModel(autoShopApi, productsApi, customersApi,
                new VehiclesApiClient(httpClient), dialogs, profile, productImageCache);
        }
        ExpiryViewModel? expiry = null;
        // Expiry tracking needs a pharmacy, and either an administrator or the Stock right.
        if (pharmacyApi is not null && (auth.IsAdmin || auth.Has("Stock")))
        {
            expiry = new ExpiryViewModel(pharmacyApi, productsApi, dialogs, auth.IsAdmin);
        }
        var mainViewModel = new MainWindowViewModel(
            status.BusinessName ?? "",
            productsViewModel,
            categoriesViewModel,
            salesViewModel,
            inventoryViewModel,
            customersViewModel,
            reportsViewModel,
            taxesViewModel,
            quotationsViewModel,
            settingsViewModel,
            dashboardViewModel,
            purchasesViewModel,
            suppliersViewModel,
            shopsViewModel,
            shopSession,
            dialogs,
            auth,
            authApi,
            usersViewModel,
            licenceViewModel,
            barSetup,
            floorReports,
            jobCards,
            expiry);
        // Notice of new versions, for administrators only: they're the ones who keep the software.
        mainViewModel.Updates = auth.IsAdmin ? new UpdateBannerViewModel(profile.BusinessType) : null;
        mainViewModel.Updates?.Start();
        var mainWindow = new MainWindow(new ApiHealthClient(httpClient), mainViewModel);

        // Only the first reason counts: signing out also closes the main window, and that later
        // Closed event must not replace LoggedOut.
        bool leaving = false;
        var ended = new TaskCompletionSource<SessionEnd>();
        void end(SessionEnd reason)
        { if (!leaving) { leaving = true; ended.TrySetResult(reason); } }

        Action expired = () => end(SessionEnd.Expired);
        mainViewModel.LogoutRequested += () => end(SessionEnd.LoggedOut);
        // The event is static, so it is removed again after the session; otherwise handlers from
        // earlier sessions would pile up.
        AuthSession.Expired += expired;
        mainWindow.Closed += (_, _) => end(SessionEnd.Closed);

        // The application ends only when told to: signing in again after a sign-out stays
        // in the same loop.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        MainWindow = mainWindow;
        mainWindow.Show();

        if (splash.IsLoaded && splash.IsVisible)
        {
            // Waits at most eight seconds for the new screens to go quiet before the splash goes.
            await ActivityMonitor.Instance.WaitUntilIdleAsync(TimeSpan.FromSeconds(8));
            await splash.CloseWhenReadyAsync();
            mainWindow.Activate();
        }

        var ending = await ended.Task;
        // Update checks stop with the session, so a later non-admin sign-in doesn't inherit them.
        mainViewModel.Updates?.Stop();
        AuthSession.Expired -= expired;

        // Every window of this session, not just the main one: one left open would still
        // fire its events on the next sign-in.
        foreach (var window in Windows.OfType<Window>().ToList())
            if (window is not SplashWindow && window.IsLoaded) window.Close();

        return ending;
    }

    /// <summary>The username signed in as before -- shown again as a courtesy, nothing more.</summary>
    private static string LastUserFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalveRex", "last-user.txt");

    private static string? LastUsername()
    {
        // Any read failure, or a missing file, just means no name is filled in.
        try { return File.Exists(LastUserFile) ? File.ReadAllText(LastUserFile).Trim() : null; }
        catch { return null; }
    }

    private static void RememberUsername(string username)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LastUserFile)!);
            File.WriteAllText(LastUserFile, username);
        }
        catch { /* remembering who signed in last time isn't worth anything going wrong over */ }
    }

    /// <summary>Why a session ended.</summary>
    private enum SessionEnd { Closed, LoggedOut, Expired }


    /// <summary>Reading the configuration. It waits for the server -- and on the computer
    /// where the server was installed it can start it: the shop shouldn't have to turn it
    /// on before using the till.</summary>
    private static async Task<SetupStatusDto?> GetSetupStatusAsync(
        SetupApiClient setupApi, string baseUrl, SplashWindow splash)
    {
        // The timings are: 30 s at first, 90 s after starting the service, another 30 s each time
        // the server reports an error until 10 minutes have passed, and 15 s after each retry the
        // user asks for.
        var waitUntil = DateTime.UtcNow.AddSeconds(30);
        bool triedStart = false;
        // Past this, an error from the server is no longer waited out.
        var giveUpAt = DateTime.UtcNow.AddMinutes(10);

        // The server can be started only where it was installed: here, on the main computer.
        bool mainComputer = !ComputerRole.IsTill && ServerControl.IsInstalledHere;

        while (true)
        {
            // Only network, time-out and API errors are waited out; any other error reaches the
            // catch in OnStartup.
            try { return await setupApi.GetStatusAsync(); }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException or ApiRequestException)
            {
                // A TaskCanceledException inside the window skips the waiting branch and goes
                // straight to the prompt below.
                if (DateTime.UtcNow < waitUntil)
                {
                    // The server is started at most once, and only when its service is stopped.
                    if (error is HttpRequestException or ApiRequestException)
                    {
                        // Short-circuiting means the service state is queried only on the main
                        // computer, before any start has been tried, and only on a connection
                        // failure.
                        bool needsStart = !triedStart && mainComputer
                            && error is HttpRequestException
                            && await ServerControl.StateAsync(ServerControl.ApiService) == "Stopped";
                        if (needsStart)
                        {
                            triedStart = true;
                            splash.SetStatus("Starting the server...");
                            await ServerControl.StartAsync();
                            waitUntil = DateTime.UtcNow.AddSeconds(90);
                        }
                        else
                        {
                            splash.SetStatus(error is ApiRequestException ? error.Message : "Waiting for the server to start...");
                            // An error from the server: shown, and waited on a while longer.
                            if (error is ApiRequestException && DateTime.UtcNow < giveUpAt)
                            {
                                waitUntil = DateTime.UtcNow.AddSeconds(30);
                            }
                        }
                        // One attempt per second while waiting.
                        await Task.Delay(1000);
                        continue;
                    }
                }

                // The wait is over, so the user decides whether to go on.
                splash.Hide();

                // Not something that goes away by itself, so a retry is offered -- on the main
                // computer, in a window of its own.
                if (mainComputer)
                {
                    var held = new ServerDownWindow(baseUrl, null);
                    if (held.ShowDialog() != true) return null;
                    splash.Show();
                    splash.SetStatus("Connecting to server...");
                    // A retry gets a shorter 15-second window before asking again.
                    waitUntil = DateTime.UtcNow.AddSeconds(15);
                    continue;
                }

                var retry = MessageBox.Show(
                    ComputerRole.IsTill
                        ? $"Can't reach the main computer ({baseUrl}).\n\n" +
                          "Check that it's switched on and on the shop's network.\n\n" +
                          "Try again?"
                        : $"Cannot reach the Daltano server at {baseUrl}.\n\n" +
                          $"{error.Message}\n\nTry again?",
                    "ZalveRex",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                // Declining returns null, which ends the app.
                if (retry != MessageBoxResult.Yes) return null;

                splash.Show();
                splash.SetStatus("Connecting to server...");
                waitUntil = DateTime.UtcNow.AddSeconds(15);
            }
        }
    }

    /// <summary>A text value from appsettings.json, or null where it isn't there.</summary>
    private static string? ReadSetting(string section, string key)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(
                Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
            // A missing section or key, or a value that isn't a string, gives null, as does a
            // missing or unreadable file.
            return document.RootElement.TryGetProperty(section, out var block)
                && block.TryGetProperty(key, out var value)
                && value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : null;
        }
        catch { return null; }
    }

    /// <summary>The server given on the command line after --api, when it is an absolute address.</summary>
    private static string? ApiFromArguments(string[] args)
    {
        int i = Array.FindIndex(args, a => string.Equals(a, "--api", StringComparison.OrdinalIgnoreCase));
        // The address must directly follow --api and parse as an absolute URI. If --api is the
        // last argument, or is followed by a relative path, the result is null.
        return i >= 0 && i + 1 < args.Length && Uri.TryCreate(args[i + 1], UriKind.Absolute, out _)
            ? args[i + 1]
            : null;
    }

    internal static string ReadApiBaseUrl()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        // A missing section or key throws here. Like a missing file, that reaches the caller's
        // catch and the app can't start.
        var baseUrl = document.RootElement.GetProperty("ApiSettings").GetProperty("BaseUrl").GetString();

        // An empty or whitespace BaseUrl is treated the same as a missing one.
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new InvalidOperationException("The API BaseUrl is not configured in appsettings.json.");

        return baseUrl;
    }
}
