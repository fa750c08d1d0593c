/*
 * Builds a self-contained shop for the job tests. CreateAsync makes a database, migrates it,
 * ensures counter 1 with both printers named, loads the startup session, picks or makes a licence
 * guard, and wires the services into a validated provider. Tests then reach services through Get,
 * screen view models through Module, and fresh database contexts through Db, all on the one
 * connection string. TestPrinter takes the place of both printing ports and records what was
 * printed, TestClock lets a test fix and move time, and TestLicence signs licences with a key pair
 * generated once per process. DisposeAsync releases the provider before the database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Pos.Core.Abstractions;
using Pos.Core.Billing;
using Pos.Core.Catalog;
using Pos.Core.Inventory;
using Pos.Core.Labels;
using Pos.Core.Licensing;
using Pos.Core.Sales;
using Pos.Core.Settings;
using Pos.Core.Staff;
using Pos.Core.Suppliers;
using Pos.Infrastructure;
using Pos.Infrastructure.Cloud;
using Pos.Infrastructure.Persistence;
using Pos.Infrastructure.Printing;
using Pos.Licensing;
using Pos.Presentation.Billing;
using Pos.Presentation.Inventory;
using Pos.Presentation.Products;
using Pos.Presentation.Sales;
using Pos.Presentation.Settings;
using Pos.Presentation.Shell;
using Pos.Presentation.Suppliers;
using Pos.Tests.Infrastructure;

namespace Pos.Tests.Jobs;

/// <summary>
/// A shop on a migrated database of its own, its services registered the way App.BuildServices
/// registers them (that file is WPF and can't be referenced here). The differences: printing goes
/// to <see cref="TestPrinter"/>, the licence is signed with the test's own key, there is no scan
/// sound, no update centre and no window.
/// </summary>
public sealed class TestShop : IAsyncDisposable
{
    /// <summary>
    /// Both names are written onto counter 1 in CreateAsync and reported by TestPrinter.List, so a
    /// test can pick out one printer's output by name.
    /// </summary>
    public const string ReceiptPrinterName = "Receipt printer";
    public const string LabelPrinterName = "Label printer";

    /// <summary>
    /// Owned by the shop and disposed after the provider in DisposeAsync.
    /// </summary>
    private readonly TestDatabase _database;
    private readonly ServiceProvider _services;

    /// <summary>
    /// Private so that a shop can only come from CreateAsync, which migrates and seeds the database
    /// before construction.
    /// </summary>
    private TestShop(TestDatabase database, ServiceProvider services, StartupSession startup,
        LicenceGuard licence, TestPrinter printer)
    {
        _database = database;
        _services = services;
        Startup = startup;
        Licence = licence;
        Printer = printer;
    }

    public string ConnectionString => _database.ConnectionString;
    /// <summary>
    /// A new options object is built on each read, always from the same connection string the
    /// registered services use.
    /// </summary>
    public DbContextOptions<PosDbContext> Options => PosDb.Options(ConnectionString);
    public StartupSession Startup { get; }
    /// <summary>
    /// The same instance BuildServices registers as a singleton, so a sign-in made here is seen by
    /// every resolved service.
    /// </summary>
    public CashierSession Session => Startup.Session;
    public LicenceGuard Licence { get; }
    public TestPrinter Printer { get; }
    public IServiceProvider Services => _services;

    /// <summary>
    /// GetRequiredService throws when T has no registration, so a missing service fails the test at
    /// the call.
    /// </summary>
    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();
    /// <summary>
    /// Screens are registered only as IModule. Single throws when no module or more than one module
    /// is of type T.
    /// </summary>
    public T Module<T>() where T : IModule => _services.GetServices<IModule>().OfType<T>().Single();
    /// <summary>
    /// Each call returns a new context that the caller must dispose. Because it shares the
    /// database, it sees whatever the services have saved.
    /// </summary>
    public PosDbContext Db() => new(Options);

    /// <summary>
    /// A migrated shop with counter 1 and its receipt and label printers set; licensed with the
    /// given features (all of them by default), or unlicensed when <paramref name="features"/> is
    /// null and <paramref name="licensed"/> false. A given <paramref name="licence"/> is used
    /// instead, so a second shop can stand for the same PC (device) on another database. The shop
    /// reads the time from <paramref name="clock"/> when one is given, else from the system clock.
    /// </summary>
    public static async Task<TestShop> CreateAsync(bool licensed = true, IReadOnlyList<string>? features = null,
        LicenceGuard? licence = null, IClock? clock = null)
    {
        // The cloud calls go to the stand-in run-tests.sh starts, never to the shipped address.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("POS_CLOUD_URL")))
            throw new InvalidOperationException("POS_CLOUD_URL is not set: run the tests through run-tests.sh.");
        // The order matters: the schema must exist before EnsureCounterAsync writes the counter
        // row, and that row must exist before its printers are set.
        var database = await TestDatabase.CreateAsync();
        var options = PosDb.Options(database.ConnectionString);
        // Each context is disposed before the next step, so no tracked state carries over between
        // steps.
        await using (var db = new PosDbContext(options))
            await db.Database.MigrateAsync();
        await ShopBootstrap.EnsureCounterAsync(options, 1);
        await using (var db = new PosDbContext(options))
        {
            // SingleAsync throws if counter 1 is missing, so a failed bootstrap surfaces here
            // rather than in a test.
            var counter = await db.Counters.SingleAsync(c => c.Id == 1);
            counter.ReceiptPrinter = ReceiptPrinterName;
            counter.LabelPrinter = LabelPrinterName;
            await db.SaveChangesAsync();
        }
        // Loaded only after the counter row and its printer names are saved.
        var startup = await SessionLoader.LoadAsync(options, 1);
        // With licensed true and features null, every feature code is used. With licensed true and
        // features ["x"], only x is used. With licensed false, null is passed whatever features
        // holds, which gives an unlicensed guard. A licence passed in skips all of this.
        licence ??= TestLicence.Guard(licensed ? features ?? Features.All.Select(f => f.Code).ToList() : null);
        var printer = new TestPrinter();
        // Without a clock the shop runs on SystemClock, so a test that needs fixed times must pass
        // a TestClock.
        var services = BuildServices(database.ConnectionString, startup, licence, printer, clock ?? new SystemClock());
        return new TestShop(database, services, startup, licence, printer);
    }

    /// <summary>App.BuildServices, registration for registration, with the test's ports.</summary>
    private static ServiceProvider BuildServices(string connectionString, StartupSession startup,
        LicenceGuard licence, TestPrinter printer, IClock clock)
    {
        var services = new ServiceCollection();
        // The guard is registered under its own type and under ILicenceGate as one instance, so
        // both paths see the same licence state.
        services.AddSingleton(licence);
        services.AddSingleton<ILicenceGate>(licence);
        services.AddSingleton(clock);
        // The session is registered the same way, under its type and under ISessionContext, so a
        // sign-in through either is shared.
        services.AddSingleton(startup.Session);
        services.AddSingleton<ISessionContext>(startup.Session);

        var options = PosDb.Options(connectionString);
        // The same instance is later fetched and cast with "as ICashierAdmin" for settings. That
        // cast gives null if the directory does not implement the interface.
        services.AddSingleton<ICashierDirectory>(new CashierDirectory(options));
        services.AddSingleton<SignInViewModel>();
        services.AddSingleton<ISalesStore>(new SalesStore(options));

        // Must equal the counter CreateAsync seeds and configures, or the printer setups and the
        // label job store would look at a counter row without printers.
        const int counterId = 1;
        // The one TestPrinter is passed twice, as the raw spooler port and as the driver port, so
        // either printing path lands in its lists.
        services.AddSingleton<IReceiptPrinter>(new CounterReceiptPrinter(options, counterId, printer, printer));
        services.AddSingleton<IReceiptPrinterSetup>(new ReceiptPrinterSetup(options, counterId, printer, printer));
        var storeSetup = new StoreSetupStore(options);
        services.AddSingleton<IStoreSetup>(storeSetup);
        services.AddSingleton<IBusinessProfileStore>(new BusinessProfileStore(options));
        // A factory registration, so the sync is created on first resolve, reusing the business
        // profile store singleton.
        services.AddSingleton(sp => new BusinessTypeSync(licence, sp.GetRequiredService<IBusinessProfileStore>()));
        services.AddSingleton<ILabelPrinterSetup>(new LabelPrinterSetup(options, counterId, printer));
        // Label jobs reach TestPrinter through SpoolerLabelPort and end up in its Sent list.
        services.AddSingleton(new LabelPrintQueue(new SpoolerLabelPort(printer), new LabelJobStore(options, counterId)));
        services.AddSingleton<ICategoryAdmin>(sp => new CategoryAdminService(sp.GetRequiredService<IUnitOfWorkFactory>()));
        services.AddSingleton<IRackAdmin>(sp => new RackAdminService(sp.GetRequiredService<IUnitOfWorkFactory>()));
        // Each shop gets its own new temporary directory, created here at registration time.
        services.AddSingleton<IDailyBackups>(new DailyBackups(connectionString, HttpCloudClient.Create(), licence,
            null, Directory.CreateTempSubdirectory("pos-app-").FullName));
        // Optional dependencies use GetService, which yields null when a type is unregistered;
        // required ones use GetRequiredService, which throws.
        services.AddSingleton<IModule>(sp => new SettingsViewModel(
            sp.GetRequiredService<IReceiptPrinterSetup>(),
            startup.Session.CounterName,
            sp.GetRequiredService<IStoreSetup>(),
            sp.GetRequiredService<ICategoryAdmin>(),
            sp.GetRequiredService<ILabelPrinterSetup>(),
            sp.GetService<ICashierDirectory>() as ICashierAdmin,
            sp.GetRequiredService<ISessionContext>(),
            sp.GetService<ILicenceGate>(),
            null,
            sp.GetRequiredService<IBusinessProfileStore>(),
            licence, sp.GetService<BusinessTypeSync>(),
            sp.GetRequiredService<IClock>(),
            sp.GetRequiredService<IRackAdmin>(),
            sp.GetService<IDailyBackups>()));
        // Type registrations like this are built by constructor injection on first resolve, from
        // whatever the provider holds by then.
        services.AddSingleton<ISalesHistory, SalesHistoryService>();
        services.AddSingleton<IReturnsStore>(new ReturnsStore(options));
        services.AddSingleton<IReturns, ReturnService>();
        services.AddSingleton<IModule, SalesViewModel>();
        services.AddSingleton<IBilling, SaleService>();
        // A factory, so that EnableAddProduct runs on the instance before any test gets it.
        services.AddSingleton<IModule>(sp =>
        {
            // IExpiry and IProductCatalog are registered further down. That works because
            // factories run at resolve time, after the whole collection is built.
            var billing = new BillingViewModel(
                sp.GetRequiredService<IProductCatalog>(),
                sp.GetRequiredService<IBilling>(),
                startup.PrintReceiptByDefault,
                sp.GetRequiredService<IStoreSetup>(),
                sp.GetService<ILicenceGate>(),
                sp.GetService<IReturns>(),
                sp.GetService<ISalesHistory>(),
                sp.GetService<IClock>(),
                null,
                sp.GetRequiredService<IBusinessProfileStore>(),
                sp.GetService<IExpiry>());
            billing.EnableAddProduct(sp.GetRequiredService<ISessionContext>(), sp.GetService<ICategoryAdmin>(), sp.GetService<IRackAdmin>());
            return billing;
        });
        // Registered after the category and rack factories that need it, which is fine for the
        // same reason: nothing resolves until the provider is built and asked.
        services.AddSingleton<IUnitOfWorkFactory>(new UnitOfWorkFactory(PosDb.Options(connectionString)));
        services.AddSingleton<IProductCatalog, ProductService>();
        services.AddSingleton<IModule>(sp => new ProductsViewModel(
            sp.GetRequiredService<IProductCatalog>(),
            sp.GetService<ILabelPrinterSetup>(),
            sp.GetService<LabelPrintQueue>(),
            sp.GetService<ILicenceGate>(),
            sp.GetRequiredService<IBusinessProfileStore>(),
            sp.GetService<ICategoryAdmin>(),
            sp.GetService<IRackAdmin>()));
        services.AddSingleton<IStockLedger>(new StockLedger(PosDb.Options(connectionString)));
        // Carries the same counter 1, and the supplier services read it.
        services.AddSingleton<ICounterIdentity>(new CounterIdentity(counterId));
        services.AddSingleton<IInventory, InventoryService>();
        services.AddSingleton<IExpiry>(sp => new ExpiryService(
            new ExpiryStore(PosDb.Options(connectionString)), sp.GetRequiredService<IClock>()));
        services.AddSingleton<IModule, InventoryViewModel>();
        services.AddSingleton<ISupplierStore>(new SupplierStore(PosDb.Options(connectionString)));
        services.AddSingleton<ISupplierDirectory>(sp => new SupplierService(
            sp.GetRequiredService<ISupplierStore>(), sp.GetRequiredService<ISessionContext>(),
            sp.GetRequiredService<ICounterIdentity>(), sp.GetRequiredService<IClock>(), sp.GetService<ILicenceGate>()));
        services.AddSingleton<IGoodsReceipts>(sp => new GoodsReceiptService(
            new GoodsReceiptStore(PosDb.Options(connectionString)),
            sp.GetRequiredService<ISupplierStore>(), sp.GetRequiredService<ISessionContext>(),
            sp.GetRequiredService<ICounterIdentity>(), sp.GetRequiredService<IClock>(), sp.GetService<ILicenceGate>()));
        services.AddSingleton<ISupplierReturns>(sp => new SupplierReturnService(
            new SupplierReturnStore(PosDb.Options(connectionString)),
            sp.GetRequiredService<ISupplierStore>(), sp.GetRequiredService<ISessionContext>(),
            sp.GetRequiredService<ICounterIdentity>(), sp.GetRequiredService<IClock>(),
            sp.GetService<ILicenceGate>(), sp.GetService<IReceiptPrinter>()));
        services.AddSingleton<ISupplierAccounts>(sp => new SupplierAccountService(
            new SupplierLedgerStore(PosDb.Options(connectionString)),
            sp.GetRequiredService<ISupplierStore>(), sp.GetRequiredService<ISessionContext>(),
            sp.GetRequiredService<ICounterIdentity>(), sp.GetRequiredService<IClock>(),
            sp.GetService<ILicenceGate>(), sp.GetService<IReceiptPrinter>()));
        // Like billing, built through a factory so that EnableAddProduct runs before first use.
        services.AddSingleton<IModule>(sp =>
        {
            var suppliers = new SuppliersViewModel(
                sp.GetRequiredService<ISupplierDirectory>(), sp.GetService<ILicenceGate>(),
                sp.GetRequiredService<IGoodsReceipts>(), sp.GetRequiredService<IProductCatalog>(),
                sp.GetRequiredService<IClock>(), sp.GetRequiredService<ISupplierReturns>(),
                sp.GetRequiredService<ISupplierAccounts>());
            suppliers.EnableAddProduct(sp.GetService<IBusinessProfileStore>(), sp.GetService<ICategoryAdmin>(), sp.GetService<IRackAdmin>());
            return suppliers;
        });
        services.AddSingleton<ShellViewModel>();
        // ValidateOnBuild checks each constructor-injected registration when the provider is
        // built, so a missing dependency fails CreateAsync. Factory lambdas are not checked this
        // way and fail only when resolved. ValidateScopes rejects resolving scoped services from
        // the root.
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
    }

    /// <summary>Signs in as a new owner cashier added through the sign-in screen.</summary>
    public async Task SignInOwnerAsync(string name = "Ayesha Khan", string pin = "1234")
    {
        // The pin goes in as both the PIN and its confirmation.
        var added = await Get<ICashierDirectory>().AddAsync(name, pin, pin);
        // The cast throws InvalidCastException when AddAsync returns any other result, so a
        // rejected add fails loudly instead of signing in nobody.
        Session.SignIn(((AddCashierResult.Added)added).Cashier);
    }

    public async ValueTask DisposeAsync()
    {
        // The provider is disposed first, releasing its singletons while the database still
        // exists.
        await _services.DisposeAsync();
        await _database.DisposeAsync();
    }
}

/// <summary>The spooler and the driver port in one: keeps every document it is sent.</summary>
public sealed class TestPrinter : IRawPrinterPort, IDriverReceiptPort
{
    /// <summary>
    /// Raw byte documents from Send. Drawn below holds receipts given to the driver port as lines.
    /// </summary>
    public List<(string Printer, string Document, byte[] Data)> Sent { get; } = [];
    public List<(string Printer, string Document, IReadOnlyList<ReceiptLine> Lines)> Drawn { get; } = [];

    /// <summary>What every printer answers when asked for its status; Ready unless a test says otherwise.</summary>
    public SpoolerState State { get; set; } = SpoolerState.Ready;

    /// <summary>
    /// The printer name is ignored: every printer reports the one State.
    /// </summary>
    public SpoolerStatus Status(string printerName) => new(State);

    /// <summary>
    /// Lists both shop printers as Ready whatever State is set to.
    /// </summary>
    public IReadOnlyList<SpoolerPrinter> List() =>
    [
        new(TestShop.ReceiptPrinterName, "USB001", new SpoolerStatus(SpoolerState.Ready)),
        new(TestShop.LabelPrinterName, "USB002", new SpoolerStatus(SpoolerState.Ready)),
    ];

    public void Send(string printerName, string documentName, byte[] data) => Sent.Add((printerName, documentName, data));

    /// <summary>
    /// The paper width is accepted but not recorded.
    /// </summary>
    public void Print(string printerName, string documentName, IReadOnlyList<ReceiptLine> lines, int paperMm) =>
        Drawn.Add((printerName, documentName, lines));

    /// <summary>Everything sent to one printer, as text (ESC/POS control bytes and all).</summary>
    public string TextSentTo(string printerName) => string.Concat(Sent
        .Where(s => s.Printer == printerName)
        .Select(s => System.Text.Encoding.Latin1.GetString(s.Data)));
}

/// <summary>A clock a test sets and moves on.</summary>
public sealed class TestClock(DateTimeOffset now) : IClock
{
    /// <summary>
    /// Settable so a test can move time between steps; the shop reads it wherever IClock is
    /// injected.
    /// </summary>
    public DateTimeOffset Now { get; set; } = now;
}

/// <summary>Licences signed with a key pair made here, never the program's own key.</summary>
public static class TestLicence
{
    /// <summary>
    /// Generated once, when the class is first used, and shared by every guard in the process. Only
    /// its public key verifies these licences.
    /// </summary>
    private static readonly (string PrivatePem, string PublicPem) Keys = LicenceSigner.CreateKeyPair();
    /// <summary>
    /// A guard over a licence with these features, or over none when null. Each guard is a device
    /// of its own, so what the cloud stand-in keeps per device stays apart between tests.
    /// </summary>
    public static LicenceGuard Guard(IReadOnlyList<string>? features, ICloudClient? cloud = null)
    {
        // A new GUID per guard, written as 32 uppercase hex digits, so no two guards share a
        // device.
        var deviceId = Guid.NewGuid().ToString("N").ToUpperInvariant();
        var store = new MemoryLicenceStore();
        // When features is null nothing is saved, and the store's Load then returns null despite
        // its non-null return type.
        if (features is not null)
        {
            using var signer = new LicenceSigner(Keys.PrivatePem);
            // The licence is issued now and stays valid for 30 days from now.
            var now = DateTime.UtcNow;
            var licence = signer.Sign(new LicencePayload
            {
                LicenceId = Guid.NewGuid(), ShopId = Guid.NewGuid(), ShopName = "Test Shop", DeviceId = deviceId,
                Type = LicenceType.Subscription, PlanCode = "test", PlanName = "Test", Features = features,
                Limits = new Dictionary<string, int>(), IssuedAtUtc = now, ValidUntilUtc = now.AddDays(30),
                Enabled = true,
            });
            // Both timestamps are set to now, with a new random token for each licence.
            store.Save(new StoredLicence(licence, "token-" + Guid.NewGuid().ToString("N"), "owner@example.com", now, now));
        }
        // The guard reads time from SystemClock, not the shop's clock, so licence validity follows
        // real time even in a shop on a TestClock.
        return new LicenceGuard(store, cloud ?? HttpCloudClient.Create(), new LicenceVerifier(Keys.PublicPem),
            new SystemClock(), deviceId, "1.0.0");
    }

    /// <summary>
    /// Keeps only the last saved licence, in memory, for the guard's lifetime.
    /// </summary>
    private sealed class MemoryLicenceStore : ILicenceStore
    {
        private StoredLicence? _saved;
        public StoredLicence Load() => _saved!;
        public void Save(StoredLicence licence) => _saved = licence;
    }
}
