/*
 * Drives the till's main screen: it keeps one module per tab, switches between them through the
 * selected nav item, and gates every overlay (calculator, lookup, cashier menu, tab keys) on
 * sign-in, onboarding and the update prompt. Licence, onboarding, update, backup, printer and
 * lookup services are optional and are handed in after construction through the Attach and Watch
 * methods; each one refreshes the derived flags when it changes. RefreshClock is the periodic
 * heartbeat: it updates the clock text, renews the licence, reruns backups and polls the printer
 * on fixed tick counts. Device status lives in one immutable list that is replaced whole, so each
 * change notifies the view.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Abstractions;
using Pos.Presentation.Billing;
using Pos.Presentation.Inventory;
using Pos.Presentation.Modules;
using Pos.Presentation.Products;
using Pos.Presentation.Sales;
using Pos.Presentation.Suppliers;
using Pos.Presentation.Updates;
using Pos.Core.Catalog;
using Pos.Core.Inventory;
using Pos.Core.Licensing;
using Pos.Core.Localization;
using Pos.Core.Sales;
using Pos.Core.Settings;
using Pos.Core.Staff;

namespace Pos.Presentation.Shell;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// The culture is fixed so times always read like "2:05 PM", whatever language the screen
    /// shows.
    /// </summary>
    private static readonly CultureInfo DisplayCulture = CultureInfo.GetCultureInfo("en-US");

    private readonly IClock _clock;
    private readonly Dictionary<ModuleId, IModule> _modules;
    private readonly ISessionContext _session;
    /// <summary>
    /// Set only when a SignInViewModel is passed and the session is a CashierSession, so the sample
    /// session and tests have no sign-in, lock or language saving.
    /// </summary>
    private readonly CashierSession? _cashiers;
    [ObservableProperty] private string _storeName;
    private LicenceGuard? _licence;
    /// <summary>
    /// True while the cashier has reopened onboarding with SignInAgain; cleared by CloseOnboarding,
    /// OnboardingFinished, or the licence becoming licensed and writable.
    /// </summary>
    private bool _onboardingOpened;
    [ObservableProperty] private string? _licenceNote;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CheckLicenceCommand))] private bool _isCheckingLicence;

    public string CounterName { get; }
    public string CashierName => _session.CashierName;
    /// <summary>
    /// Takes the first letter of the first two words, so "ali raza khan" gives "AR"; a blank name
    /// gives an empty string because empty parts are dropped.
    /// </summary>
    public string CashierInitials => string.Concat(CashierName.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => char.ToUpperInvariant(p[0])));
    public bool IsSampleSession { get; }

    /// <summary>Cashier sign-in; null for the sample session and in tests.</summary>
    public SignInViewModel? SignIn { get; }

    /// <summary>False while a licensed system waits for a cashier to sign in,
    /// so the shell doesn't flash unusable behind the sign-in page.</summary>
    public bool IsSignedIn => !IsOnboarding && (_cashiers?.IsSignedIn ?? true);

    public OnboardingViewModel? Onboarding { get; private set; }

    /// <summary>
    /// Both handlers route to OnLicenceChanged, and the final direct call raises the derived
    /// properties at once for the state the licence already has.
    /// </summary>
    public void AttachLicence(LicenceGuard licence, OnboardingViewModel onboarding)
    {
        _licence = licence;
        Onboarding = onboarding;
        OnPropertyChanged(nameof(Onboarding));
        onboarding.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(OnboardingViewModel.HoldsScreen)) OnLicenceChanged();
        };
        licence.Changed += (_, _) =>
        {
            // A successful licence closes a reopened onboarding by itself, while a licence that is
            // still read-only keeps it open.
            if (licence.IsLicensed && licence.CanWrite) _onboardingOpened = false;
            OnLicenceChanged();
        };
        OnLicenceChanged();
    }

    /// <summary>
    /// A null licence makes the comparison false, so without a licence only a reopened onboarding
    /// or one that holds the screen counts.
    /// </summary>
    public bool IsOnboarding => Onboarding is not null && (_licence?.IsLicensed == false || _onboardingOpened || Onboarding.HoldsScreen);
    public string? LicenceBanner => IsOnboarding ? null : _licence?.State.Banner;
    public bool IsLicenceBannerVisible => LicenceBanner is not null;
    /// <summary>
    /// Without an attached licence the till is never read-only.
    /// </summary>
    public bool IsReadOnly => _licence?.CanWrite == false;

    private bool CanCheckLicence() => !IsCheckingLicence && (_licence?.IsLicensed ?? false);

    [RelayCommand(CanExecute = nameof(CanCheckLicence))]
    private async Task CheckLicenceAsync()
    {
        if (_licence is null) return;
        IsCheckingLicence = true;
        try
        {
            // Any exception from RenewAsync propagates to the command, and the finally block still
            // clears the busy flag. The note is set after the await, so a Changed event raised
            // during renewal, which clears the note in OnLicenceChanged, does not erase it.
            var result = await _licence.RenewAsync();
            LicenceNote = result.IsOk
                ? _licence.CanWrite ? null : "Checked just now: still not active. Please contact us."
                : result.Error;
        }
        finally
        {
            IsCheckingLicence = false;
        }
    }

    /// <summary>Reopens onboarding at its sign-in step.</summary>
    [RelayCommand]
    private void SignInAgain()
    {
        if (Onboarding is null) return;
        _onboardingOpened = true;
        // An unlicensed till can't dismiss onboarding, because it has nothing usable behind it.
        Onboarding.CanClose = _licence?.IsLicensed ?? false;
        var email = _licence?.OwnerEmail;
        // Fills in the owner's email only when the licence knows a non-empty one, so an email the
        // user already typed is kept otherwise.
        if (email is { Length: > 0 }) Onboarding.Email = email;
        Onboarding.GoCommand.Execute(OnboardingStep.SignIn);
        OnLicenceChanged();
    }

    [RelayCommand]
    private void CloseOnboarding()
    {
        // Ignored while unlicensed, which matches CanClose as set in SignInAgain.
        if (_licence?.IsLicensed ?? false)
        {
            _onboardingOpened = false;
            OnLicenceChanged();
        }
    }

    public void OnboardingFinished()
    {
        _onboardingOpened = false;
        OnLicenceChanged();
    }

    public IDailyBackups? DailyBackups => _daily;

    /// <summary>
    /// Only stored here; RunBackupAsync uses it after a successful main backup.
    /// </summary>
    public void AttachDailyBackups(IDailyBackups daily) => _daily = daily;

    public UpdateCenter? Updates { get; private set; }
    /// <summary>
    /// The update prompt stays hidden while onboarding covers the screen, and OnLicenceChanged
    /// raises this property as well.
    /// </summary>
    public bool IsUpdatePromptVisible => Updates?.IsPromptVisible == true && !IsOnboarding;

    public void AttachUpdates(UpdateCenter updates)
    {
        Updates = updates;
        // Every module that implements ITransactionState is handed to the update center.
        foreach (var module in _modules.Values.OfType<ITransactionState>()) updates.Watch(module);
        updates.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(UpdateCenter.IsPromptVisible)) OnPropertyChanged(nameof(IsUpdatePromptVisible));
        };
        OnPropertyChanged(nameof(Updates));
        OnPropertyChanged(nameof(IsUpdatePromptVisible));
    }

    private ICloudBackup? _backup;
    private IDailyBackups? _daily;
    /// <summary>
    /// Makes a call that comes while a run is still in progress return at once, so the startup run
    /// and the periodic runs from RefreshClock don't overlap.
    /// </summary>
    private bool _backingUp;

    public void AttachBackup(ICloudBackup backup)
    {
        _backup = backup;
        // Runs the first backup without waiting; RunBackupAsync catches its own failures and
        // reports them on the Backup row.
        _ = RunBackupAsync();
    }

    public async Task RunBackupAsync()
    {
        if (_backup is null || _backingUp) return;
        _backingUp = true;
        try
        {
            var outcome = await _backup.RunAsync();
            ShowBackup(outcome);
            // The daily full backup is tried only when the main backup is up to date or another PC
            // holds the lock, and never during onboarding.
            if (_daily is not null && !IsOnboarding && outcome.State is BackupState.UpToDate or BackupState.Busy)
            {
                var daily = await _daily.RunIfDueAsync();
                // A failed daily upload replaces the row with its message. When files were sent,
                // the row is rebuilt from the same outcome so it picks up the new upload time.
                if (daily.State == BackupState.Failed)
                    ShowBackup(new(BackupState.Failed, 0, daily.Message ?? "Today's full backup couldn't be sent. It will try again in a few minutes."));
                else if (daily.Sent > 0) ShowBackup(outcome);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) // never crash the till over backup
        {
            ShowBackup(new(BackupState.Failed, 0, "The backup couldn't run: " + ex.Message));
        }
        finally
        {
            _backingUp = false;
        }
    }

    private void ShowBackup(BackupOutcome outcome)
    {
        // Any earlier Backup row is removed and the new one is appended at the end, so the printer
        // stays first and the scanner second.
        var kept = Devices.Where(d => d.Name != "Backup").ToList();
        if (outcome.State == BackupState.NotIncluded)
        {
            Devices = kept; // no panel row when the shop has no cloud at all
            return;
        }
        // Null when no backup time is recorded yet; the Offline text then leaves out the
        // last-backup sentence.
        var last = _backup?.LastBackupUtc?.ToLocalTime().ToString("h:mm tt", DisplayCulture);
        var row = outcome.State switch
        {
            BackupState.UpToDate => new DeviceStatus("Backup", DeviceState.Ready,
                $"All records are backed up to the cloud (last at {last}).{(_daily?.LastUploadUtc is { } d ? " Full backup of the shop at " + d.ToLocalTime().ToString("h:mm tt", DisplayCulture) + "." : string.Empty)}", null),
            BackupState.Busy => new DeviceStatus("Backup", DeviceState.Ready, "Another PC of the shop is backing up.", null),
            BackupState.Offline => new DeviceStatus("Backup", DeviceState.Problem, "No internet: changes are kept on this PC and backed up when it connects." + (last is null ? string.Empty : " Last backup at " + last + "."), null),
            _ => new DeviceStatus("Backup", DeviceState.Problem, outcome.Message ?? "The backup will try again in a few minutes.", null)
        };
        // A new list is assigned so the generated property raises a change; changing the list in
        // place would not notify the view.
        Devices = [.. kept, row];
    }

    /// <summary>
    /// Gathers every property that depends on licence or onboarding state, and refreshes the
    /// CheckLicence command's enabled state.
    /// </summary>
    private void OnLicenceChanged()
    {
        LicenceNote = null;
        OnPropertyChanged(nameof(IsOnboarding));
        OnPropertyChanged(nameof(IsUpdatePromptVisible));
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(CanSignOut));
        OnPropertyChanged(nameof(LicenceBanner));
        OnPropertyChanged(nameof(IsLicenceBannerVisible));
        OnPropertyChanged(nameof(IsReadOnly));
        CheckLicenceCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Lock only makes sense once someone is signed in; sample and tests have none.</summary>
    public bool CanSignOut => _cashiers is not null && IsSignedIn;

    /// <summary>The language the toggle switches to.</summary>
    public string OtherLanguage => L.IsUrdu ? "English" : "اردو";

    [ObservableProperty] private bool _isCashierMenuOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLookupOpen))] private ProductLookupViewModel? _lookup;
    [ObservableProperty] private bool _isCalculatorOpen;
    private CalculatorViewModel? _calculator;

    /// <summary>
    /// Created on first access and then reused, so its entries survive closing and reopening.
    /// </summary>
    public CalculatorViewModel Calculator => _calculator ??= CreateCalculator();

    private CalculatorViewModel CreateCalculator()
    {
        var calculator = new CalculatorViewModel();
        calculator.CloseRequested += () => IsCalculatorOpen = false;
        return calculator;
    }

    [RelayCommand]
    public void ToggleCalculator()
    {
        // Closing always works; opening needs a signed-in cashier and no update prompt, and it
        // closes the cashier menu first.
        if (IsCalculatorOpen) IsCalculatorOpen = false;
        else if (IsSignedIn && !IsUpdatePromptVisible)
        {
            IsCashierMenuOpen = false;
            IsCalculatorOpen = true;
        }
    }

    [RelayCommand]
    private async Task ToggleLanguageAsync()
    {
        var next = L.IsUrdu ? UiLanguage.English : UiLanguage.Urdu;
        IsCashierMenuOpen = false;
        // With a cashier signed in, the language is stored on the session and saved through
        // SignIn; otherwise only L.SetLanguage is called and nothing is saved.
        if (_cashiers?.Current is not null && SignIn is not null) // the signed-in cashier keeps this language
        {
            _cashiers.SetLanguage(next);
            await SignIn.SaveLanguageAsync(next);
        }
        else L.SetLanguage(next);
        // OtherLanguage is computed, so it has to be raised by hand after every switch.
        OnPropertyChanged(nameof(OtherLanguage));
    }

    private IProductCatalog? _lookupCatalog;
    private IExpiry? _lookupExpiry;
    private IBusinessProfileStore? _lookupProfiles;

    /// <summary>The name catalog and expiry history the counter asks about; optional.</summary>
    public void AttachLookup(IProductCatalog catalog, IExpiry? expiry = null, IBusinessProfileStore? profiles = null)
    {
        _lookupCatalog = catalog;
        _lookupExpiry = expiry;
        _lookupProfiles = profiles;
    }

    public bool IsLookupOpen => Lookup is not null;

    /// <summary>Opens the product lookup; the sample session and tests have no catalog.</summary>
    public async Task OpenLookupAsync()
    {
        // Does nothing if a lookup is already open, no catalog is attached, nobody is signed in,
        // or the update prompt or calculator is showing.
        if (Lookup is not null || _lookupCatalog is null || !IsSignedIn || IsUpdatePromptVisible || IsCalculatorOpen) return;
        var showGeneric = false;
        if (_lookupProfiles is not null)
        {
            try
            {
                var profile = await _lookupProfiles.GetAsync();
                // If the profile can't be read, showGeneric stays false.
                showGeneric = profile.IsOn("generic_rack");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // the lookup still opens on the default profile
            }
        }

        // Picking an item for a bill makes sense only while billing is open and idle.
        var billing = CurrentModule as BillingViewModel;
        // The add-to-bill delegate is passed only while Billing is the current screen and has no
        // dialog open; in all other cases it is null.
        Func<int, bool>? addToBill = billing is not null && !billing.HasOpenDialog ? billing.AddFromLookup : null;
        IsCashierMenuOpen = false;
        var lookup = new ProductLookupViewModel(_lookupCatalog, _lookupExpiry, _session.IsOwner,
            showGeneric, addToBill, CloseLookup);
        // Lookup is set before loading, so the panel and IsLookupOpen show at once and the first
        // guard blocks another open while items load.
        Lookup = lookup;
        await lookup.LoadAsync();
    }

    /// <summary>
    /// Passed to the lookup as its close callback, and also usable from the window.
    /// </summary>
    public void CloseLookup() => Lookup = null;

    public IReadOnlyList<NavItem> NavItems { get; }

    [ObservableProperty] private NavItem _selectedNavItem;
    [ObservableProperty] private IModule _currentModule;
    [ObservableProperty] private string _dateTimeText;
    /// <summary>
    /// The printer must stay at index 0 and the scanner second, because RefreshPrinterAsync
    /// replaces only the first entry, and ShowBackup appends Backup at the end.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<DeviceStatus> _devices = new[]
    {
        new DeviceStatus("Printer", DeviceState.NotConfigured, null, null),
        WaitingScanner
    };

    /// <summary>
    /// Static fields are set up before any instance, so the instance initializer above can use this
    /// even though it is written later.
    /// </summary>
    private static readonly DeviceStatus WaitingScanner = new(
        "Scanner", DeviceState.NotConfigured,
        "A USB barcode scanner works like a keyboard, so it can't be detected until it scans. Scan any barcode to check it.",
        "Scan to check scanner");

    /// <summary>A scan got through to the packing screen: the scanner works.</summary>
    public void ScannerUsed()
    {
        // Only the Scanner entry is replaced and the others keep their order; with no Scanner
        // entry, the list comes back unchanged.
        var devices = new List<DeviceStatus>();
        devices.AddRange(Devices.Select(d =>
            d.Name == "Scanner" ? new DeviceStatus("Scanner", DeviceState.Ready, "Last scan at " + _clock.Now.ToString("h:mm tt", DisplayCulture) + ".", null) : d));
        Devices = devices;
    }

    private IReceiptPrinter? _printer;
    private int _clockTicks;
    private int? _signedInCashierId;
    /// <summary>
    /// 0 or 1, set with Interlocked, and 1 while a background renewal is running.
    /// </summary>
    private int _renewing;

    public ShellViewModel(IClock clock, ISessionContext session, IEnumerable<IModule>? modules = null, SignInViewModel? signIn = null)
    {
        _clock = clock;
        _session = session;
        _cashiers = signIn is null ? null : session as CashierSession;
        SignIn = signIn;
        if (_cashiers is not null) _cashiers.Changed += (_, _) => OnCashierChanged();
        _storeName = session.StoreName;
        CounterName = session.CounterName;
        IsSampleSession = session.IsSample;

        // ToDictionary throws on two modules with the same Id.
        var built = (modules ?? Array.Empty<IModule>()).ToDictionary(m => m.Id);
        var placeholders = PlaceholderModuleViewModel.CreateAll();
        // The keys are exactly the placeholder ids: a built module takes its placeholder's slot,
        // any missing one stays a placeholder, and a built module whose id has no placeholder is
        // dropped.
        _modules = placeholders.ToDictionary(p => p.Id, p => built.GetValueOrDefault(p.Id) ?? p);

        NavItems = placeholders.Select(p => new NavItem(p.Id, p.Title, TabShortcut(TabNumber(p.Id)))).ToList();
        // An exchange started from a past sale continues on the billing screen.
        foreach (var sales in _modules.Values.OfType<SalesViewModel>())
            sales.ExchangeRequested += credit =>
            {
                // If Billing is still a placeholder, the exchange request is ignored.
                if (_modules.GetValueOrDefault(ModuleId.Billing) is not BillingViewModel bill) return;
                Navigate(ModuleId.Billing);
                bill.StartExchange(credit);
            };

        // Receiving and returning goods happen in Suppliers, and only where it
        // runs with receipts.
        if (_modules.GetValueOrDefault(ModuleId.Suppliers) is SuppliersViewModel suppliers && suppliers.HasReceipts)
            foreach (var inventory in _modules.Values.OfType<InventoryViewModel>())
            {
                // Inventory asks Suppliers whether receiving is possible each time, through this
                // callback, rather than holding a copy of the flag.
                inventory.ConnectReceiving(() => suppliers.CanReceive);
                inventory.ReceiveGoodsRequested += async () =>
                {
                    Navigate(ModuleId.Suppliers);
                    await suppliers.StartReceivingAsync(supplierId: null);
                };
                // Expiring stock can be returned to its supplier from the inventory screen.
                if (suppliers.HasReturns)
                {
                    inventory.ConnectReturns(() => suppliers.CanReturn);
                    inventory.ReturnToSupplierRequested += async row =>
                    {
                        Navigate(ModuleId.Suppliers);
                        await suppliers.StartReturnFromExpiryAsync(row);
                    };
                }
            }
        // The fields are set directly, so OnSelectedNavItemChanged doesn't run during
        // construction; the screen opens on Billing whatever NavItems[0] is, and indexing throws
        // if the placeholders have no Billing.
        _selectedNavItem = NavItems[0];
        _currentModule = _modules[ModuleId.Billing];
        _dateTimeText = FormatNow();
    }

    /// <summary>
    /// Every module not listed shares number 6, so SwitchTab(6) goes to the first such tab.
    /// </summary>
    public static int TabNumber(ModuleId id) => id switch
    {
        ModuleId.Billing => 1,
        ModuleId.Products => 2,
        ModuleId.Inventory => 3,
        ModuleId.Sales => 4,
        ModuleId.Settings => 5,
        _ => 6
    };

    /// <summary>The counter teaches the keys as it works: Ctrl+N switches tab N.</summary>
    public static string TabShortcut(int number) => $"Ctrl+{number}";

    public void RefreshClock()
    {
        DateTimeText = FormatNow();
        // The tick count is incremented only at the printer line, so on the 60th call the count is
        // 59, 59 + 1 is a multiple of 60, and the licence is refreshed and the backup rerun. Calls
        // 6, 12, 18 and so on poll the printer.
        if (_licence is not null && (_clockTicks + 1) % 60 == 0)
        {
            _licence.Refresh(); // trial may expire, owner may change
            _ = RenewInBackgroundAsync();
        }
        if (_backup is not null && (_clockTicks + 1) % 60 == 0) _ = RunBackupAsync();
        // Fire-and-forget is fine here because RefreshPrinterAsync catches its own failures.
        if (++_clockTicks % 6 == 0) _ = RefreshPrinterAsync(); // printer check every sixth tick
    }

    private string FormatNow() => _clock.Now.ToString("ddd, d MMM · h:mm tt", DisplayCulture);

    public ModuleId CurrentModuleId => CurrentModule.Id;

    /// <summary>The Products module's print queue, so the window can print it; null
    /// when that module isn't there.</summary>
    public LabelPrintQueue? LabelQueue => (_modules.GetValueOrDefault(ModuleId.Products) as ProductsViewModel)?.LabelQueue;

    [RelayCommand]
    private void ToggleCashierMenu() => IsCashierMenuOpen = CanSignOut && !IsCashierMenuOpen;

    [RelayCommand]
    private async Task SignOutAsync()
    {
        IsCashierMenuOpen = false;
        if (_cashiers is null || SignIn is null) return;
        // If the module refuses to leave, it may later run the callback, which calls SignOut again
        // once the work is settled.
        if (CurrentModule is ILeaveGuard guard && !guard.CanLeave(() => SignOutCommand.Execute(null))) return;
        _cashiers.SignOut();
        await SignIn.LoadAsync();
        // The shell watches Changed and shows the sign-in page on the same turn.
    }

    /// <summary>Renews the licence in the background, one round at a time.</summary>
    private async Task RenewInBackgroundAsync()
    {
        var licence = _licence;
        // Exchange returns the old value, so a 1 means another round is running and this one
        // returns without renewing.
        if (licence is null || !licence.IsLicensed || Interlocked.Exchange(ref _renewing, 1) == 1) return;
        try
        {
            await licence.RenewAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // a failed renewal is tried again on a later round
        }
        finally
        {
            // Cleared in finally, so a failed renewal never blocks later rounds.
            Interlocked.Exchange(ref _renewing, 0);
        }
    }

    private void OnCashierChanged()
    {
        // Each cashier switches to their own last used language.
        if (_cashiers?.Current is { } current) L.SetLanguage(current.Language);
        var id = _cashiers?.Current?.Id;
        // Renews whenever a different cashier signs in; sign-out stores null, so the same cashier
        // signing back in also renews.
        if (id is not null && id != _signedInCashierId) _ = RenewInBackgroundAsync();
        _signedInCashierId = id;
        OnPropertyChanged(nameof(OtherLanguage));
        OnPropertyChanged(nameof(CashierName));
        OnPropertyChanged(nameof(CashierInitials));
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(CanSignOut));
        // After sign-in, the module on screen is activated again.
        if (IsSignedIn) _ = CurrentModule.ActivateAsync();
    }

    /// <summary>Lets the current module ask about unsaved work first;
    /// <paramref name="close"/> runs once it agrees later.</summary>
    public bool CanClose(Action close) => CurrentModule is not ILeaveGuard guard || guard.CanLeave(close);

    [RelayCommand]
    private void Navigate(ModuleId id)
    {
        // First throws if the id has no nav item; the actual switch happens in
        // OnSelectedNavItemChanged.
        SelectedNavItem = NavItems.First(n => n.Id == id);
    }

    /// <summary>Ctrl+1 . . Ctrl+6. Ignored before sign-in, while the module has a
    /// dialog open, or while the update prompt, calculator or lookup is open.</summary>
    public bool SwitchTab(int number)
    {
        // Returns false so the caller knows the keystroke was not used.
        var target = NavItems.FirstOrDefault(n => TabNumber(n.Id) == number);
        if (!IsSignedIn || target is null) return false;
        if (CurrentModule is IDialogHost host && host.HasOpenDialog) return false;
        if (IsUpdatePromptVisible || IsCalculatorOpen || IsLookupOpen) return false;
        IsCashierMenuOpen = false;
        Navigate(target.Id);
        return true;
    }

    partial void OnSelectedNavItemChanged(NavItem value)
    {
        // Reselecting the current module does nothing, which also stops the revert below from
        // looping back in here.
        if (value.Id == CurrentModule.Id) return;
        if (CurrentModule is ILeaveGuard guard && !guard.CanLeave(() => SelectedNavItem = value))
        {
            // Revert the highlight to the module the cashier is still on.
            var stay = NavItems.First(n => n.Id == CurrentModule.Id);
            // The revert is posted, so it runs after the current selection change has finished;
            // without a synchronization context it runs at once.
            var ctx = System.Threading.SynchronizationContext.Current;
            if (ctx is not null) ctx.Post(_ => SelectedNavItem = stay, null); else SelectedNavItem = stay;
            return;
        }
        // Activation runs without waiting, after CurrentModuleId has been raised for the view.
        CurrentModule = _modules[value.Id];
        OnPropertyChanged(nameof(CurrentModuleId));
        _ = CurrentModule.ActivateAsync();
    }

    /// <summary>
    /// Polls once straight away instead of waiting for the sixth clock tick.
    /// </summary>
    public void WatchPrinter(IReceiptPrinter printer)
    {
        _printer = printer;
        _ = RefreshPrinterAsync();
    }

    public async Task RefreshPrinterAsync()
    {
        if (_printer is null) return;
        try
        {
            var check = await _printer.CheckAsync();
            // NotSet shows as not configured, Idle as ready, and every other printer state as a
            // problem.
            var state = check.State switch
            {
                PrinterState.NotSetUp => DeviceState.NotConfigured,
                PrinterState.Ready => DeviceState.Ready,
                _ => DeviceState.Problem
            };
            var devices = new List<DeviceStatus> { new("Printer", state, check.Message, null) };
            // Keeps every entry after the first, which is the Printer row.
            devices.AddRange(Devices.Skip(1));
            Devices = devices;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failed check marks the printer as a problem instead of letting the exception
            // escape the fire-and-forget call.
            var devices = new List<DeviceStatus> { new("Printer", DeviceState.Problem, "The printer status couldn't be read.", null) };
            devices.AddRange(Devices.Skip(1));
            Devices = devices;
        }
    }
}
