/*
 * Keeps a stored PosPreferences snapshot alongside one bindable field per house rule. LoadAsync
 * reads the snapshot and Reset copies it into the fields. Each edit runs a generated change hook,
 * and IsDirty compares every field against the snapshot. SaveCoreAsync builds a fresh
 * PosPreferences from the fields and writes it. Only after that write returns does it replace the
 * snapshot and raise PreferencesSaved. The three payment switches are converted to and from the
 * stored list through PaymentModes.Format and Parse.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Abstractions;
using Pos.Core.Settings;

namespace Pos.Presentation.Settings;

/// <summary>
/// The owner's House rules: money display, receipts, checkout habits, returns, shortcut
/// touches and signal sounds. The whole form is one snapshot; a save persists the
/// lot and nothing changes until it lands.
///
/// Every field is a fixed choice, so the form is drop-downs and switches.
/// </summary>
public sealed partial class PreferencesViewModel : SettingsFormViewModel
{
    private readonly IStoreSetup _setup;
    private readonly ISessionContext? _session;
    /// <summary>
    /// Baseline for IsDirty and Reset. It starts as PosPreferences.Default and is replaced only
    /// after a load or save succeeds.
    /// </summary>
    private PosPreferences _saved;

    [ObservableProperty]
    private bool _acceptJazzCash;

    [ObservableProperty]
    private bool _acceptEasypaisa;

    [ObservableProperty]
    private bool _acceptBank;

    [ObservableProperty]
    private bool _receiptBorders;

    [ObservableProperty]
    private SelectOption? _expiryWarn;

    [ObservableProperty]
    private SelectOption? _refundMode;

    [ObservableProperty]
    private SelectOption? _returnDays;

    [ObservableProperty]
    private bool _printAfterSale;

    [ObservableProperty]
    private SelectOption? _copies;

    [ObservableProperty]
    private bool _allowDiscount;

    /// <summary>
    /// Changing the tab raises change notifications for all six IsXTab flags, so the view swaps the
    /// visible section.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMoneyTab), nameof(IsReceiptsTab), nameof(IsCheckoutTab),
        nameof(IsReturnsTab), nameof(IsExpiryTab), nameof(IsShortcutsTab))]
    private PreferencesTab _tab;

    [ObservableProperty]
    private bool _scanSound;

    /// <summary>
    /// Session may be null; CanChangePaymentModes then treats the user as allowed. Option lists are
    /// built once here and never change.
    /// </summary>
    public PreferencesViewModel(IStoreSetup setup, ISessionContext? session = null)
    {
        _setup = setup;
        _session = session;
        _saved = PosPreferences.Default;
        // Assigning backing fields rather than properties means no generated change hook runs
        // during construction.
        _receiptBorders = true;

        Currencies = new List<SelectOption>
        {
            new(0, "Pakistani rupee (PKR)"),
        };
        AmountFormats = new List<SelectOption>
        {
            new(0, "Rs 11,100"),
        };
        // Values 1 to 3, labelled "1 copy", "2 copies", "3 copies".
        CopyOptions = Enumerable.Range(1, 3)
            .Select(n => new SelectOption(n, n == 1 ? "1 copy" : $"{n} copies")).ToList();
        // Option values are the enum's int values, which SaveCoreAsync casts straight back to
        // RefundDiscountMode.
        RefundModes = new List<SelectOption>
        {
            new((int)Pos.Core.Sales.RefundDiscountMode.Share, "Item price less its share of the discount"),
            new((int)Pos.Core.Sales.RefundDiscountMode.Full, "Full item price"),
        };
        ReturnDayOptions = Pos.Core.Sales.ReturnWindows.StoreOptions
            .Select(o => new SelectOption(o.Days, o.Label)).ToList();
        ExpiryWarnOptions = Pos.Core.Inventory.ExpiryRules.WarnOptions
            .Select(d => new SelectOption(d, Pos.Core.Inventory.ExpiryRules.WarnLabel(d))).ToList();

        _printAfterSale = true;
        _allowDiscount = true;
        _scanSound = true;
    }

    /// Shown on the payment modes tab to anyone who is not the owner.
    public const string PaymentModesOwnerOnly = "Only the owner can change payment modes.";

    /// True for the owner and for a runtime given no identity. Anyone else gets the
    /// payment modes read-only.
    public bool CanChangePaymentModes => _session?.IsOwner ?? true;
    /// <summary>
    /// Null when the user may edit, so no note is shown.
    /// </summary>
    public string? PaymentModesNote => CanChangePaymentModes ? null : PaymentModesOwnerOnly;

    /// The chosen options as the stored list. Empty means cash is all the till takes.
    private string PaymentModesNow() => Pos.Core.Billing.PaymentModes.Format(
        new[] { (AcceptJazzCash, Pos.Core.Suppliers.PaymentMethod.JazzCash),
                (AcceptEasypaisa, Pos.Core.Suppliers.PaymentMethod.Easypaisa),
                (AcceptBank, Pos.Core.Suppliers.PaymentMethod.Bank) }
            .Where(x => x.Item1).Select(x => x.Item2));

    /// Raised after a save lands so the host can push the new rules to the places that
    /// cache them, without waiting for the next boot.
    public event Action<PosPreferences>? PreferencesSaved;

    /// One option per currency the business acts in. PKR only.
    public IReadOnlyList<SelectOption> Currencies { get; }

    /// How amounts are shown; a single fixed format.
    public IReadOnlyList<SelectOption> AmountFormats { get; }

    public IReadOnlyList<SelectOption> CopyOptions { get; }
    public IReadOnlyList<SelectOption> RefundModes { get; }

    /// Returns window choices. They come from the one table billing reads, so the row's
    /// label and the enforced number agree.
    public IReadOnlyList<SelectOption> ReturnDayOptions { get; }
    /// <summary>
    /// Labels come from ExpiryRules.WarnLabel, the same labeller Reset uses for a stored value that
    /// is not in this list.
    /// </summary>
    public IReadOnlyList<SelectOption> ExpiryWarnOptions { get; }

    /// <summary>
    /// Fixed to the single option; not part of the snapshot, IsDirty or the save.
    /// </summary>
    public SelectOption? Currency => Currencies[0];
    public SelectOption? AmountFormat => AmountFormats[0];

    // The tab switcher: one section is visible at a time and these say which.

    public bool IsMoneyTab => Tab == PreferencesTab.Money;

    public bool IsReceiptsTab => Tab == PreferencesTab.Receipts;

    public bool IsCheckoutTab => Tab == PreferencesTab.Checkout;

    public bool IsReturnsTab => Tab == PreferencesTab.Returns;

    public bool IsExpiryTab => Tab == PreferencesTab.Expiry;

    public bool IsShortcutsTab => Tab == PreferencesTab.Shortcuts;

    [RelayCommand]
    private void ChooseTab(PreferencesTab tab) => Tab = tab;

    /// Arrow-key navigation from the tab rail, wrapping at either end.
    public void MoveTab(int by)
    {
        // Tab order follows the order GetValues returns, not the order of the IsXTab flags.
        var tabs = Enum.GetValues<PreferencesTab>();
        // Adding Length keeps the sum non-negative for any by of at least minus Length. With n
        // tabs, moving by -1 from index 0 gives (0 - 1 + n) % n = n - 1, the last tab.
        Tab = tabs[(Array.IndexOf(tabs, Tab) + by + tabs.Length) % tabs.Length];
    }

    /// The Shortcuts tab's quick keys and touch gestures.
    public IReadOnlyList<ShortcutGroup> ShortcutGroups => ShortcutGuide.Groups;

    /// The same guide split into columns.
    public IReadOnlyList<IReadOnlyList<ShortcutGroup>> ShortcutColumns => ShortcutGuide.Columns;

    /// Snapshot comparison over every field, so the savebar never lies about what is
    /// about to be written.
    public override bool IsDirty =>
        PrintAfterSale != _saved.PrintReceiptAfterSale ||
        (Copies?.Value ?? 1) != _saved.ReceiptCopies ||
        AllowDiscount != _saved.AllowDiscount ||
        ScanSound != _saved.ScanSound ||
        (RefundMode?.Value ?? 0) != (int)_saved.RefundMode ||
        (ReturnDays?.Value ?? Pos.Core.Sales.ReturnWindows.DefaultDays) != _saved.DefaultReturnDays ||
        (ExpiryWarn?.Value ?? Pos.Core.Inventory.ExpiryRules.DefaultWarnDays) != _saved.ExpiryWarnDays ||
        PaymentModesNow() != Pos.Core.Billing.PaymentModes.Format(Pos.Core.Billing.PaymentModes.Parse(_saved.PaymentModes)) ||
        ReceiptBorders != _saved.ReceiptBorders;

    public override async Task LoadAsync()
    {
        LoadError = null;
        try
        {
            _saved = await _setup.GetPreferencesAsync();
            // Overwrites any unsaved edits with the freshly read snapshot.
            Reset();
            // These depend on the session, not on a field, so they are raised explicitly for the
            // view to re-read.
            OnPropertyChanged(nameof(CanChangePaymentModes));
            OnPropertyChanged(nameof(PaymentModesNote));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A read cannot lose work; adopting defaults on top of the stored values would.
            LoadError = LoadFailed;
        }
    }

    protected override void Reset()
    {
        PrintAfterSale = _saved.PrintReceiptAfterSale;
        // A stored count outside 1 to 3, say 5, shows "1 copy". IsDirty then reports a change,
        // because 1 differs from 5.
        Copies = CopyOptions.FirstOrDefault(o => o.Value == _saved.ReceiptCopies) ?? CopyOptions[0];
        AllowDiscount = _saved.AllowDiscount;
        ScanSound = _saved.ScanSound;
        // An unknown stored mode falls back to the first option and likewise shows as dirty.
        RefundMode = RefundModes.FirstOrDefault(o => o.Value == (int)_saved.RefundMode) ?? RefundModes[0];
        // A return window off the offered list falls back to 7 days; an expiry warning off
        // the list keeps its own row.
        ReturnDays = ReturnDayOptions.FirstOrDefault(o => o.Value == _saved.DefaultReturnDays)
                     ?? ReturnDayOptions.First(o => o.Value == Pos.Core.Sales.ReturnWindows.DefaultDays);
        // The off-list row is built from the stored value. For a stored 45, the selection is 45
        // and IsDirty stays false, though that row is not among ExpiryWarnOptions.
        ExpiryWarn = ExpiryWarnOptions.FirstOrDefault(o => o.Value == _saved.ExpiryWarnDays)
                     ?? new SelectOption(_saved.ExpiryWarnDays, Pos.Core.Inventory.ExpiryRules.WarnLabel(_saved.ExpiryWarnDays));
        // Only these three methods map to switches. IsDirty compares against
        // Format(Parse(stored)), so a stored string that differs only in form does not count as an
        // edit.
        var modes = Pos.Core.Billing.PaymentModes.Parse(_saved.PaymentModes);
        AcceptJazzCash = modes.Contains(Pos.Core.Suppliers.PaymentMethod.JazzCash);
        AcceptEasypaisa = modes.Contains(Pos.Core.Suppliers.PaymentMethod.Easypaisa);
        AcceptBank = modes.Contains(Pos.Core.Suppliers.PaymentMethod.Bank);
        ReceiptBorders = _saved.ReceiptBorders;
    }

    /// <summary>
    /// The fallbacks for empty selections (1, 0, 7, 30) match those in IsDirty, so an unset
    /// drop-down saves the same value it was compared with.
    /// </summary>
    protected override async Task SaveCoreAsync()
    {
        var prefs = new PosPreferences(
            PrintAfterSale,
            Copies?.Value ?? 1,
            AllowDiscount,
            (Pos.Core.Sales.RefundDiscountMode)(RefundMode?.Value ?? 0),
            ReturnDays?.Value ?? Pos.Core.Sales.ReturnWindows.DefaultDays,
            ExpiryWarn?.Value ?? Pos.Core.Inventory.ExpiryRules.DefaultWarnDays,
            ScanSound,
            // Only someone allowed to change payment modes writes them; otherwise the stored list stays.
            CanChangePaymentModes ? PaymentModesNow() : _saved.PaymentModes,
            ReceiptBorders);

        // Backend-authoritative: only after this returns does the form count as saved.
        await _setup.SavePreferencesAsync(prefs);
        // If the save throws, nothing below runs: the snapshot is kept, the form stays dirty and
        // no event fires.
        _saved = prefs;
        Saved("Saved. Billing on every counter uses these from its next bill.");
        // Raised after the snapshot is replaced, so handlers get the same values the form now
        // counts as saved.
        PreferencesSaved?.Invoke(prefs);
    }

    /// <summary>
    /// Every rule field's hook calls Changed; Tab has no hook, so switching tabs is not an edit.
    /// </summary>
    partial void OnAcceptJazzCashChanged(bool value) => Changed();

    partial void OnAcceptEasypaisaChanged(bool value) => Changed();

    partial void OnAcceptBankChanged(bool value) => Changed();

    partial void OnReceiptBordersChanged(bool value) => Changed();

    partial void OnExpiryWarnChanged(SelectOption? value) => Changed();

    partial void OnRefundModeChanged(SelectOption? value) => Changed();

    partial void OnReturnDaysChanged(SelectOption? value) => Changed();

    partial void OnPrintAfterSaleChanged(bool value) => Changed();

    partial void OnCopiesChanged(SelectOption? value) => Changed();

    partial void OnAllowDiscountChanged(bool value) => Changed();

    /// <summary>
    /// A new rule needs a field, a hook like these, and entries in IsDirty, Reset and
    /// SaveCoreAsync. Leaving one out lets the savebar and the stored values disagree.
    /// </summary>
    partial void OnScanSoundChanged(bool value) => Changed();
}
