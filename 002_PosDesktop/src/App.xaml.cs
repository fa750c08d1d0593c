/*
 * Starts the point-of-sale desktop. OnStartup shows a splash, checks this counter's database, and
 * loops through a retry window until the shell starts or the user gives up. ShowShellAsync makes
 * sure the counter row exists, loads the session and licence, then calls BuildServices to register
 * every store, service and screen as a singleton and shows MainWindow. After the window shows, it
 * connects settings events, plan syncing, licensing, printer watching and update checks to the
 * shell and billing screens so saved changes apply without a restart. The container, connection
 * string and update centre are kept in fields for later handlers and for OnExit.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Pos.Core.Abstractions;
using Pos.Core.Billing;
using Pos.Core.Catalog;
using Pos.Core.Inventory;
using Pos.Core.Labels;
using Pos.Core.Licensing;
using Pos.Core.Settings;
using Pos.Core.Sales;
using Pos.Core.Staff;
using Pos.Core.Suppliers;
using Pos.Desktop.Printing;
using Pos.Desktop.Views;
using Pos.Infrastructure;
using Pos.Desktop.Updates;
using Pos.Infrastructure.Cloud;
using Pos.Infrastructure.Database;
using Pos.Infrastructure.Persistence;
using Pos.Infrastructure.Printing;
using Pos.Presentation.Billing;
using Pos.Presentation.Inventory;
using Pos.Presentation.Products;
using Pos.Presentation.Sales;
using Pos.Presentation.Settings;
using Pos.Presentation.Shell;
using Pos.Presentation.Suppliers;
using Pos.Presentation.Updates;

namespace Pos.Desktop;

/// <summary>
/// The host: builds the service container and shows the shell. All product
/// logic is in Pos.Core; this file only decides which adapters to plug in.
///
/// Without a connection string only a sample session is registered; with one,
/// the database-backed stores, printing and screens are wired. Startup checks
/// the database for this counter and offers a retry when it can't start.
/// </summary>
public partial class App : Application
{
    // The container's lifetime is the app's lifetime. It is disposed on exit,
    // or when startup fails before the shell is up.
    private ServiceProvider? _services;

    // Held so onboarding, restore and backup can open the same database the
    // shell was started against.
    private string? _connectionString;

    // Checks for an update every few hours while the app runs.
    private System.Windows.Threading.DispatcherTimer? _updateTimer;

    // Held so the centre is told when the app closes.
    private UpdateCenter? _updates;

    /// <summary>
    /// Builds a container from whichever parts are supplied, and every argument may be null. With
    /// all three null, only the clock, app information, update centre, sample session, shell and
    /// window are registered. ShowShellAsync always passes all three, which is what makes
    /// SignInViewModel, the licence gate, BusinessTypeSync and daily backups resolvable there. Most
    /// data registrations are instances built right here, so each call creates its own stores.
    /// </summary>
    public static IServiceProvider BuildServices(
        string? connectionString = null,
        StartupSession? startup = null,
        LicenceGuard? licence = null)
    {
        var services = new ServiceCollection();

        // The guard, when there is one, is what monitors ask about and what
        // cloud calls identify this desktop with.
        if (licence is not null)
        {
            // The same guard object is registered under its own type and as ILicenceGate, so both
            // lookups return one instance.
            services.AddSingleton(licence);
            services.AddSingleton<ILicenceGate>(licence);
        }

        // Services resolved from the container share this clock, while CreateLicence builds a
        // separate SystemClock for the guard.
        services.AddSingleton<IClock, SystemClock>();

        // The desktop's view of itself — what the updater asks whether it's
        // outdated. Read from the assembly, not the database: it has to be
        // answerable before there is one.
        services.AddSingleton(AppInformation.Current);

        // Checks for a new version and downloads it.
        services.AddSingleton(new UpdateCenter(
            AppInformation.Current,
            new AppUpdater(licence, AppInformation.Current.Version),
            new FileUpdatePreferences()));

        if (startup is null)
        {
            // With no startup, no CashierSession is registered either, so GetService lookups for
            // it return null.
            services.AddSingleton<ISessionContext, SampleSessionContext>();
        }
        else
        {
            // Only the signed-in cashier's session.
            services.AddSingleton(startup.Session);
            // The session is registered under its own type as well as ISessionContext, so both
            // lookups give the same object.
            services.AddSingleton<ISessionContext>(startup.Session);
        }

        if (connectionString is not null)
        {
            // This options object is shared by the stores built below it; the unit-of-work
            // factory, stock ledger, expiry and supplier stores each call PosDb.Options again.
            var options = PosDb.Options(connectionString);

            if (startup is not null)
            {
                // The cashier directory and sign-in screen exist only when there is both a
                // connection string and a startup.
                services.AddSingleton<ICashierDirectory>(new CashierDirectory(options));
                services.AddSingleton<SignInViewModel>();
            }

            // Built eagerly from the options rather than resolved, so building the container
            // creates these stores even if no screen ever uses them.
            services.AddSingleton<ISalesStore>(new SalesStore(options));

            // Printing goes to the counter saved in setup, either raw through
            // the spooler or through the driver.
            var counterId = CounterConfigStore.Load()?.CounterId ?? 1;
            // The counter id falls back to 1 when no counter configuration is saved. One raw
            // printer and one driver port are shared by receipt printing, receipt setup and label
            // setup.
            var rawPrinter = new WindowsRawPrinter();
            var driverPort = new WpfDriverReceiptPort();
            services.AddSingleton<IReceiptPrinter>(
                new CounterReceiptPrinter(options, counterId, rawPrinter, driverPort));
            services.AddSingleton<IReceiptPrinterSetup>(
                new ReceiptPrinterSetup(options, counterId, rawPrinter, driverPort));

            // The store's own details — name and address for printed bills.
            var storeSetup = new StoreSetupStore(options);
            // One StoreSetupStore instance answers every IStoreSetup request.
            services.AddSingleton<IStoreSetup>(storeSetup);
            services.AddSingleton<IBusinessProfileStore>(new BusinessProfileStore(options));

            // Keeps the business profile in step with the plan.
            if (licence is not null)
            {
                // Registered through a factory so it takes the profile store from the container.
                // It exists only when there is a guard; consumers ask for it with GetService,
                // which otherwise returns null.
                services.AddSingleton(sp => new BusinessTypeSync(
                    licence, sp.GetRequiredService<IBusinessProfileStore>()));
            }

            // Label printer setup for this counter.
            services.AddSingleton<ILabelPrinterSetup>(
                new LabelPrinterSetup(options, counterId, rawPrinter));

            // Label printing, shared by the screens that print labels. One
            // queue, so a bulk print and a single print can't fight over the
            // printer.
            services.AddSingleton(new LabelPrintQueue(
                new SpoolerLabelPort(rawPrinter), new LabelJobStore(options, counterId)));

            // Category administration, for the product form's "New category"
            // and the settings screen.
            services.AddSingleton<ICategoryAdmin>(sp =>
                new CategoryAdminService(sp.GetRequiredService<IUnitOfWorkFactory>()));

            // Rack administration, used by the settings screen and the product
            // form.
            services.AddSingleton<IRackAdmin>(sp =>
                new RackAdminService(sp.GetRequiredService<IUnitOfWorkFactory>()));

            // The daily backups — only while licensed. The counter's configured
            // PostgreSQL bin folder is used when set; the backups live under the
            // app's own folder.
            if (licence is not null)
            {
                // The counter configuration is read again here; a missing configuration gives a
                // null bin folder.
                services.AddSingleton<IDailyBackups>(new DailyBackups(
                    connectionString, HttpCloudClient.Create(), licence,
                    CounterConfigStore.Load()?.PgBinFolder, CounterConfigStore.AppFolder));
            }

            // Factory lambdas run on first resolve, not at registration, so this one can ask for
            // the category and rack admins even though their IUnitOfWorkFactory is registered
            // further down. Registration order does set the order in which GetServices<IModule>
            // returns the screens. The counter name falls back to text such as "Counter 1" when
            // there is no session. The cashier admin is null when there is no directory or when
            // the directory isn't an ICashierAdmin.
            services.AddSingleton<IModule>(sp => new SettingsViewModel(
                sp.GetRequiredService<IReceiptPrinterSetup>(),
                startup?.Session.CounterName ?? $"Counter {counterId}",
                sp.GetRequiredService<IStoreSetup>(),
                sp.GetRequiredService<ICategoryAdmin>(),
                sp.GetRequiredService<ILabelPrinterSetup>(),
                sp.GetService<ICashierDirectory>() as ICashierAdmin,
                sp.GetRequiredService<ISessionContext>(),
                sp.GetService<ILicenceGate>(),
                sp.GetService<UpdateCenter>(),
                sp.GetRequiredService<IBusinessProfileStore>(),
                licence, sp.GetService<BusinessTypeSync>(),
                sp.GetRequiredService<IClock>(),
                sp.GetRequiredService<IRackAdmin>(),
                sp.GetService<IDailyBackups>()));
            // Constructor-based registrations like this one are checked by ValidateOnBuild when
            // the container is built, while factory lambdas are only checked when they run.
            services.AddSingleton<ISalesHistory, SalesHistoryService>();

            // Returns have their own store.
            services.AddSingleton<IReturnsStore>(new ReturnsStore(options));
            // ReturnService takes its constructor arguments from the container, including the
            // IReturnsStore registered just above.
            services.AddSingleton<IReturns, ReturnService>();

            services.AddSingleton<IModule, SalesViewModel>();
            // Resolved by the billing screen's factory below; SaleService's own dependencies come
            // from the container.
            services.AddSingleton<IBilling, SaleService>();
            services.AddSingleton<IModule>(sp =>
            {
                // Built by hand so EnableAddProduct can be called after construction with the
                // session and admin services. The licence gate arrives as null when no guard was
                // given.
                var billing = new BillingViewModel(
                    sp.GetRequiredService<IProductCatalog>(),
                    sp.GetRequiredService<IBilling>(),
                    // Whether a bill prints a receipt unless the cashier says
                    // otherwise.
                    startup?.PrintReceiptByDefault ?? true,
                    sp.GetRequiredService<IStoreSetup>(),
                    sp.GetService<ILicenceGate>(),
                    sp.GetService<IReturns>(),
                    sp.GetService<ISalesHistory>(),
                    sp.GetService<IClock>(),
                    // Feedback on a scan. Present in the real desktop only.
                    new Controls.SystemScanFeedback(),
                    // The business profile is read on every bill, so a Settings
                    // change applies without a restart.
                    sp.GetRequiredService<IBusinessProfileStore>(),
                    sp.GetService<IExpiry>());
                // Runs before the screen is returned, so every consumer gets it with add-product
                // already enabled.
                billing.EnableAddProduct(sp.GetRequiredService<ISessionContext>(), sp.GetService<ICategoryAdmin>(), sp.GetService<IRackAdmin>());
                return billing;
            });

            // This factory also serves the category and rack admins registered above through their
            // factories.
            services.AddSingleton<IUnitOfWorkFactory>(new UnitOfWorkFactory(PosDb.Options(connectionString)));
            services.AddSingleton<IProductCatalog, ProductService>();
            // The products screen receives the single label queue, so its prints line up behind
            // any other label job.
            services.AddSingleton<IModule>(sp => new ProductsViewModel(
                sp.GetRequiredService<IProductCatalog>(),
                sp.GetService<ILabelPrinterSetup>(),
                sp.GetService<LabelPrintQueue>(),
                sp.GetService<ILicenceGate>(),
                sp.GetRequiredService<IBusinessProfileStore>(),
                sp.GetService<ICategoryAdmin>(),
                sp.GetService<IRackAdmin>()));

            // The ledger gets its own options object from the same connection string.
            services.AddSingleton<IStockLedger>(new StockLedger(PosDb.Options(connectionString)));

            // The identity stock movements are recorded against. Same answer as
            // the counter's configured id — passed explicitly rather than assumed.
            services.AddSingleton<ICounterIdentity>(
                new CounterIdentity(CounterConfigStore.Load()?.CounterId ?? 1));

            services.AddSingleton<IInventory, InventoryService>();

            // Expiry batches have their own store on the same database.
            services.AddSingleton<IExpiry>(sp => new ExpiryService(
                new ExpiryStore(PosDb.Options(connectionString)),
                sp.GetRequiredService<IClock>()));
            services.AddSingleton<IModule, InventoryViewModel>();

            // Suppliers are client-wide directory data, but purchases still need
            // the acting cashier and counter identity when they write records/stock.
            services.AddSingleton<ISupplierStore>(new SupplierStore(PosDb.Options(connectionString)));
            // The directory, receipt, return and account services all read the one ISupplierStore
            // singleton, and each also gets the session, counter identity, clock and the possibly
            // null licence gate.
            services.AddSingleton<ISupplierDirectory>(sp => new SupplierService(
                sp.GetRequiredService<ISupplierStore>(),
                sp.GetRequiredService<ISessionContext>(),
                sp.GetRequiredService<ICounterIdentity>(),
                sp.GetRequiredService<IClock>(),
                sp.GetService<ILicenceGate>()));
            services.AddSingleton<IGoodsReceipts>(sp =>
                new GoodsReceiptService(
                    new GoodsReceiptStore(PosDb.Options(connectionString)),
                    sp.GetRequiredService<ISupplierStore>(),
                    sp.GetRequiredService<ISessionContext>(),
                    sp.GetRequiredService<ICounterIdentity>(),
                    sp.GetRequiredService<IClock>(),
                    sp.GetService<ILicenceGate>()));
            // Each supplier service builds its own store inline. The return and account services
            // also take the receipt printer, resolved with GetService.
            services.AddSingleton<ISupplierReturns>(sp => new SupplierReturnService(
                new SupplierReturnStore(PosDb.Options(connectionString)),
                sp.GetRequiredService<ISupplierStore>(),
                sp.GetRequiredService<ISessionContext>(),
                sp.GetRequiredService<ICounterIdentity>(),
                sp.GetRequiredService<IClock>(),
                sp.GetService<ILicenceGate>(),
                sp.GetService<IReceiptPrinter>()));
            services.AddSingleton<ISupplierAccounts>(sp => new SupplierAccountService(
                new SupplierLedgerStore(PosDb.Options(connectionString)),
                sp.GetRequiredService<ISupplierStore>(),
                sp.GetRequiredService<ISessionContext>(),
                sp.GetRequiredService<ICounterIdentity>(),
                sp.GetRequiredService<IClock>(),
                sp.GetService<ILicenceGate>(),
                sp.GetService<IReceiptPrinter>()));
            services.AddSingleton<IModule>(sp =>
            {
                // Like billing, the suppliers screen is finished by EnableAddProduct after
                // construction, here with the business profile store instead of the session.
                var suppliers = new SuppliersViewModel(
                    sp.GetRequiredService<ISupplierDirectory>(),
                    sp.GetService<ILicenceGate>(),
                    sp.GetRequiredService<IGoodsReceipts>(),
                    sp.GetRequiredService<IProductCatalog>(),
                    sp.GetRequiredService<IClock>(),
                    sp.GetRequiredService<ISupplierReturns>(),
                    sp.GetRequiredService<ISupplierAccounts>());
                suppliers.EnableAddProduct(sp.GetService<IBusinessProfileStore>(), sp.GetService<ICategoryAdmin>(), sp.GetService<IRackAdmin>());
                return suppliers;
            });
        }

        // The shell's top bar. A separate ViewModel (not an IModule) because
        // it's the always-present chrome around whatever the content region
        // holds, and it has no screen.
        services.AddSingleton<ShellViewModel>();

        // Transient, so each resolve builds a new window; ShowShellAsync resolves it once per
        // container.
        services.AddTransient<MainWindow>();

        // BuildServiceProvider returns a ServiceProvider, which ShowShellAsync relies on when it
        // casts the result so it can dispose it later.
        return services.BuildServiceProvider(new ServiceProviderOptions
        {
            // Catches "injected a service that should never have been injected"
            // (captive dependencies, singletons pulling scoped services) at
            // startup, where it's loud, instead of on first use, where it's a
            // confusing runtime exception mid-sale.
            ValidateOnBuild = true,

            // Scoped services must be resolved from an explicit scope, which is
            // what lets a future DbContext live one-per-unit-of-work rather than
            // one-per-app.
            ValidateScopes = true,
        });
    }

    /// <summary>
    /// Because this is async void, control returns to WPF at the first await while the splash stays
    /// up, and the rest of the loop continues on the UI thread.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Explicit shutdown while starting: closing the splash or the problem
        // window shouldn't end the app. The shell takes over ownership of the
        // lifetime once it's showing.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var splash = new SplashWindow();
        splash.Show();

        await splash.ReportAsync(StartupStep.Initializing);

        // Each pass rechecks the database, so a retry made after the database comes up sees the
        // change. The loop ends only by breaking once the shell shows, or by shutting down when
        // the user declines.
        while (true)
        {
            await splash.ReportAsync(StartupStep.CheckingDatabase);
            // When this status can't start, the shell isn't attempted and the status goes straight
            // to the problem window.
            var status = await DatabaseStartup.RunForThisCounterAsync();

            if (status.CanStart)
            {
                try
                {
                    // The connection string comes from the saved counter configuration that the
                    // database check ran against.
                    await ShowShellAsync(CounterConfigStore.Load()!.ConnectionString(), splash);
                    break;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // A shell window that was already made main is closed under explicit shutdown,
                    // so closing it doesn't end the app; its splash has gone, so a new one is made.
                    if (MainWindow is { } shown && shown != splash)
                    {
                        ShutdownMode = ShutdownMode.OnExplicitShutdown;
                        shown.Close();
                        MainWindow = null;
                        splash = new SplashWindow();
                    }
                    // The failed container is disposed and cleared, so the next attempt builds a
                    // fresh one and OnExit doesn't hold the failed one.
                    _services?.Dispose();
                    _services = null;
                    // A shell failure becomes a Failed result carrying the exception's message, so
                    // the same retry prompt handles both kinds of failure.
                    status = new StartupResult(
                        StartupOutcome.Failed,
                        "POS Desktop couldn't finish starting. Check that the store database is running, then try again.",
                        Array.Empty<string>(),
                        null,
                        ex.Message);
                }
            }

            // Hidden rather than closed so the same splash can show again for the next attempt.
            splash.Hide();
            if (!StartupProblemWindow.AskRetry(status))
            {
                splash.Close();
                // An explicit call is needed because ShutdownMode is still OnExplicitShutdown;
                // exit code 1 reports that startup didn't finish.
                Shutdown(1);
                return;
            }

            splash.Show();
        }
    }

    /// <summary>
    /// Each step needs the one before it: the counter row before the session keyed by its id, the
    /// session and licence before BuildServices, and the container before any resolve. Any
    /// exception here propagates to OnStartup's catch, which disposes the container and offers a
    /// retry.
    /// </summary>
    private async Task ShowShellAsync(string connectionString, SplashWindow splash)
    {
            // Stored first so AttachLicence's onboarding, restore and backup can read it later.
            _connectionString = connectionString;
        await splash.ReportAsync(StartupStep.LoadingConfiguration);

            // A counter row has to exist before anything keyed by its id can
            // use it.
            var counterId = CounterConfigStore.Load()?.CounterId ?? 1;
            await ShopBootstrap.EnsureCounterAsync(PosDb.Options(connectionString), counterId);

            // The session for this counter.
            var startup = await SessionLoader.LoadAsync(PosDb.Options(connectionString), counterId);

            // A new guard is made for each attempt, and it is built before the container so
            // BuildServices can register it.
            var licence = App.CreateLicence();
            await splash.ReportAsync(StartupStep.PreparingWorkspace);
            // The cast holds because BuildServices returns BuildServiceProvider's result, and the
            // field keeps the concrete type for Dispose.
            _services = (ServiceProvider)BuildServices(connectionString, startup, licence);
            var window = _services.GetRequiredService<MainWindow>();
            // MainWindow is assigned before the shutdown mode changes, so OnMainWindowClose
            // applies to this window.
            MainWindow = window;

            // Owned by the shell now — closing the window itself ends the app.
            ShutdownMode = ShutdownMode.OnMainWindowClose;

            // Start the screen transparent when motion is on, so it can fade in.
            if (Controls.Motion.Enabled && window.Content is UIElement surface)
            {
                // The same content element is passed to FadeOutAndCloseAsync below.
                surface.Opacity = 0;
            }

            // Mark the app as shown only once it's actually painted.
            // ContentRendered fires after the first frame.
            window.ContentRendered += (_, _) =>
            {
                Program.ShellShown = true;
                // The guard may be null, in which case only the flag is set.
                Program.Guard?.StartFinished();
            };
            // The ContentRendered handler is attached before Show, so the first render can't be
            // missed.
            window.Show();
            await splash.ReportAsync(StartupStep.Ready);
            await splash.FadeOutAndCloseAsync(window.Content as UIElement);
            // Activated only after the splash has gone, so the shell takes focus.
            window.Activate();

            // The receipt printer it watches is registered only with a connection string, which
            // ShowShellAsync always passes.
            var shell = _services.GetRequiredService<ShellViewModel>();
            // The shell watches the receipt printer.
            shell.WatchPrinter(_services.GetRequiredService<IReceiptPrinter>());

            // Saving a new printer asks the watcher to re-identify, so the change
            // takes effect without a restart.
            foreach (var settings in _services.GetServices<IModule>().OfType<SettingsViewModel>())
            {
                settings.PrinterSaved += () => shell.RefreshPrinterAsync();

                // StoreInfo, Preferences and BusinessFeatures may each be null, and a missing
                // section simply gets no handler.
                if (settings.StoreInfo is { } storeInfo)
                {
                    storeInfo.StoreNameSaved += name =>
                    {
                        // The new name shows in the shell and goes with the
                        // session.
                        shell.StoreName = name;
                        // The null-conditional assignment sets the name only when a CashierSession
                        // is registered.
                        _services.GetService<CashierSession>()?.StoreName = name;
                    };
                }

                if (settings.Preferences is { } preferences)
                {
                    foreach (var billing in _services.GetServices<IModule>().OfType<BillingViewModel>())
                    {
                        // Applied the moment the form is saved — no restart.
                        preferences.PreferencesSaved += billing.ApplyPreferences;
                    }
                }

                if (settings.BusinessFeatures is { } features)
                {
                    foreach (var billing in _services.GetServices<IModule>().OfType<BillingViewModel>())
                    {
                        // The saved profile goes straight from the event to ApplyBusinessProfile,
                        // whereas a plan change below reloads it from the store.
                        features.FeaturesSaved += billing.ApplyBusinessProfile;
                    }
                }
            }

            // Keep the business profile in step with the plan while this device
            // runs, not only at signup.
            if (_services.GetService<BusinessTypeSync>() is { } typeSync)
            {
                var profiles = _services.GetRequiredService<IBusinessProfileStore>();
                // The handler is subscribed before Start and the first SyncAsync, so a change
                // found by that first sync still reaches the billing screens. It rereads the
                // profile from the store and applies it to every billing screen; a failed reread
                // leaves them on the profile they already had.
                typeSync.TypeChanged += async created =>
                {
                    try
                    {
                        var profile = await profiles.GetAsync();
                        foreach (var billing in _services.GetServices<IModule>().OfType<BillingViewModel>())
                        {
                            billing.ApplyBusinessProfile(profile);
                        }
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                    }
                };
                typeSync.Start();
                // Awaited, so the profile is in step before sign-in loads.
                await typeSync.SyncAsync();
            }

            var signIn = _services.GetRequiredService<SignInViewModel>();
            // Loaded before AttachLicence, whose onboarding callback loads it again after signup.
            await signIn.LoadAsync();

            if (licence is not null)
            {
                // CreateLicence always returns a guard, so on this path the licence is always
                // attached.
                AttachLicence(shell, licence, signIn);
            }

            // Wired here rather than in the container builder: the centre shows
            // updates in the top bar, which belongs to the shell.
            var updates = _services.GetRequiredService<UpdateCenter>();
            _updates = updates;
            shell.AttachUpdates(updates);
            shell.AttachLookup(
                _services.GetRequiredService<IProductCatalog>(),
                _services.GetService<IExpiry>(),
                _services.GetService<IBusinessProfileStore>());

            // One check at startup, then one every few hours.
            _ = updates.CheckInBackgroundAsync();
            // Ticks arrive on this app's Dispatcher at Background priority, so they run on the UI
            // thread when it is idle. Each tick starts a check without awaiting it, like the first
            // check.
            _updateTimer = new System.Windows.Threading.DispatcherTimer(
                TimeSpan.FromHours(4),
                System.Windows.Threading.DispatcherPriority.Background,
                (_, _) => _ = updates.CheckInBackgroundAsync(),
                Dispatcher);
            _updateTimer.Start();
    }

    /// <summary>
    /// Each call builds a new guard with its own cloud client and its own clock.
    /// </summary>
    private static LicenceGuard CreateLicence() => new(
        new FileLicenceStore(),
        HttpCloudClient.Create(),
        new Licensing.LicenceVerifier(CloudConfig.PublicKey),
        new SystemClock(),
        ThisDevice.Id,
        CloudConfig.AppVersion);

    /// <summary>
    /// Hooks the licence into the shell: onboarding, cloud restore, daily and
    /// cloud backups, and a renewal check for a licensed device.
    /// </summary>
    private void AttachLicence(ShellViewModel shell, LicenceGuard licence, SignInViewModel signIn)
    {
        // _services and _connectionString are assigned in ShowShellAsync before this runs, and the
        // null-forgiving reads depend on that order.
        var store = _services!.GetRequiredService<IStoreSetup>();
        // Restore and cloud backup each get their own cloud client and options.
        var restore = new CloudRestore(PosDb.Options(_connectionString!), HttpCloudClient.Create(), licence);

        // The first callback runs when onboarding completes. The steps that may fail sit inside
        // its try, and everything after the try always runs, so the owner reaches the app even if
        // seeding or store setup fails.
        var onboarding = new OnboardingViewModel(
            HttpCloudClient.Create(), licence,
            async done =>
            {
                // Best-effort: a transient hiccup shouldn't block the owner
                // entering the app.
                try
                {
                    // Categories are seeded for the business type chosen at signup.
                    await ShopBootstrap.SeedCategoriesAsync(PosDb.Options(_connectionString!), done.BusinessType);

                    // The shop's name, typed once at signup, becomes the store's
                    // name when the store was set up from it.
                    if (await ShopBootstrap.SetUpStoreAsync(store, done.ShopName, done.Phone, done.Address, done.Header))
                    {
                        shell.StoreName = done.ShopName;
                        // GetRequiredService holds here because ShowShellAsync always passes a
                        // startup, which registers the session.
                        _services!.GetRequiredService<CashierSession>().StoreName = done.ShopName;
                    }

                    // Bring the business profile in step with the new plan.
                    if (_services!.GetService<BusinessTypeSync>() is { } typeSync)
                    {
                        // A sync here can raise TypeChanged, and the handler in ShowShellAsync
                        // then refreshes the billing screens.
                        await typeSync.SyncAsync();
                    }
                }
                catch (Exception ex) when (ex is not OutOfMemoryException) { }

                shell.OnboardingFinished();
                // Reloaded after onboarding so the sign-in screen sees the data written above.
                await signIn.LoadAsync();

                // Prefill the owner's name from signup, only over an empty field.
                if (signIn.IsAdding && signIn.NewName.Length == 0)
                {
                    // A name the user has already typed is never overwritten.
                    signIn.NewName = done.OwnerName;
                }

                // Started without awaiting, so the callback finishes without waiting for the
                // backup.
                shell.RunBackupAsync();
            },
            progress => restore.RestoreAsync(progress),
            _services!.GetService<IDailyBackups>(), RestartApp);

        shell.AttachLicence(licence, onboarding);

        // Daily backups are registered whenever BuildServices gets both a guard and a connection
        // string.
        if (_services!.GetService<IDailyBackups>() is { } backups)
        {
            shell.AttachDailyBackups(backups);
        }
        shell.AttachBackup(new CloudBackup(PosDb.Options(_connectionString!), HttpCloudClient.Create(), licence));

        // Renew the licence whenever the app starts on a licensed device.
        if (licence.IsLicensed)
        {
            // Not awaited, so startup continues while renewal runs.
            _ = licence.RenewAsync();
        }
    }

    internal static void RestartApp()
    {
        // ProcessPath may be null, and then the app only shuts down without relaunching.
        var exe = Environment.ProcessPath;
        if (exe is not null)
        {
            // The new process starts before this one shuts down, so both run briefly.
            // UseShellExecute set to false launches the executable directly.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false });
        }
        Current.Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the container disposes the disposable singletons it created itself.
        _services?.Dispose();
        // UpdateCenter was registered as a ready-made instance, which the container doesn't
        // dispose, so this call still reaches a live object after Dispose.
        _updates?.OnAppClosing();
        base.OnExit(e);
    }
}
