/*
 * Drives the Settings pane: it builds a rail of section groups from whichever optional services
 * were supplied, tracks the selected rail item, and exposes the matching section view model along
 * with the shortcut hints for it. The constructor creates one child view model per supplied
 * service and sets a first rail. ActivateAsync then loads every section, re-reads the business
 * profile for Racks, rebuilds the rail and moves off any section that was dropped. Switching
 * sections goes through CanLeave. When the current section is dirty, CanLeave stores the switch in
 * _afterLeave and opens the prompt. SaveAndLeave, DiscardAndLeave or Stay then either runs or
 * drops that stored action.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Abstractions;
using Pos.Core.Catalog;
using Pos.Core.Licensing;
using Pos.Core.Settings;
using Pos.Core.Staff;
using Pos.Presentation.Shell;
using Pos.Presentation.Updates;

namespace Pos.Presentation.Settings;

/// <summary>The full-pane Settings module: a left rail of store-wide and this-counter sections,
/// unsaved-changes prompts that never silently save or drop, and keyboard shortcuts for the
/// section on screen.</summary>
public sealed partial class SettingsViewModel : ObservableObject, IModule, IScanTarget, ILeaveGuard, IDialogHost
{
    // Keyboard-shortcut cards for plain forms, the preferences tabs and the save-or-stay prompt.
    private static readonly IReadOnlyList<ShortcutHint> FormKeys = new[]
    {
        new ShortcutHint(["Tab"], "Next field"),
        new ShortcutHint(["Ctrl", "S"], "Save changes"),
    };
    /// <summary>
    /// The preferences section has tabs, so Ctrl+Tab is listed ahead of the plain form keys.
    /// </summary>
    private static readonly IReadOnlyList<ShortcutHint> PreferencesKeys = new[]
    {
        new ShortcutHint(["Ctrl", "Tab"], "Next tab"),
        new ShortcutHint(["Tab"], "Next field"),
        new ShortcutHint(["Ctrl", "S"], "Save changes"),
    };
    /// <summary>
    /// While the save-or-stay prompt is open, this list replaces the whole card rather than adding
    /// to it.
    /// </summary>
    private static readonly IReadOnlyList<ShortcutHint> DialogKeys = new[] { new ShortcutHint(["Esc"], "Stay") };

    // The proceed action of an open save-or-stay prompt.
    private Action? _afterLeave;
    /// <summary>
    /// Only IsOwner is read from it; a null session counts as the owner everywhere in this class.
    /// </summary>
    private readonly ISessionContext? _session;
    private readonly IBusinessProfileStore? _businessProfiles;
    /// <summary>
    /// Starts true only when a rack service exists and there is no profile store. ActivateAsync can
    /// later reset it from the profile's generic_rack flag.
    /// </summary>
    private bool _showRacks;
    private readonly ILicenceGate? _licence;

    /// <summary>
    /// Replaced only when a rebuilt rail's items differ, so an unchanged rail keeps its list
    /// instance.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<SettingsRailGroup> _groups;

    /// <summary>
    /// Every Is* flag, Current, CurrentForm, the placeholder text and Shortcuts derive from this,
    /// so changing it raises all of them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStoreInformation), nameof(IsCategories), nameof(IsPreferences),
        nameof(IsReceiptPrinter), nameof(IsLabelPrinter), nameof(IsCashiers), nameof(IsAbout),
        nameof(IsBusinessFeatures), nameof(IsRacks), nameof(IsBackups), nameof(IsNotBuilt),
        nameof(Shortcuts), nameof(PlaceholderTitle), nameof(PlaceholderText), nameof(Current),
        nameof(CurrentForm))]
    private SettingsRailItem _selected;

    /// <summary>
    /// Shortcuts depends on this, so opening or closing the prompt swaps the card.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Shortcuts))]
    private bool _isUnsavedOpen;

    /// <summary>
    /// Set for the duration of a prompt save so a second Save press is ignored.
    /// </summary>
    [ObservableProperty]
    private bool _isUnsavedBusy;

    [ObservableProperty]
    private string _unsavedTitle = string.Empty;

    /// <summary>
    /// Only the receipt printer setup and counter name are required. Each missing optional service
    /// leaves its pane null, and a selected section whose pane is null shows the placeholder
    /// instead.
    /// </summary>
    public SettingsViewModel(
        IReceiptPrinterSetup printerSetup,
        string counterName,
        IStoreSetup? store = null,
        ICategoryAdmin? categories = null,
        ILabelPrinterSetup? labels = null,
        ICashierAdmin? cashiers = null,
        ISessionContext? session = null,
        ILicenceGate? licence = null,
        UpdateCenter? updates = null,
        IBusinessProfileStore? businessProfiles = null,
        ILicenceRefresh? licenceRefresh = null,
        BusinessTypeSync? typeSync = null,
        IClock? clock = null,
        IRackAdmin? racks = null,
        IDailyBackups? dailyBackups = null)
    {
        CounterName = counterName;
        Backups = dailyBackups is null ? null : new BackupsViewModel(dailyBackups);
        _licence = licence;
        Updates = updates;
        _session = session;
        // The owner-only Business features pane needs the account and the licence.
        BusinessFeatures = businessProfiles is null ? null
            : new BusinessFeaturesViewModel(businessProfiles, session, licence, licenceRefresh, typeSync, clock);
        ReceiptPrinter = new ReceiptPrinterViewModel(printerSetup, counterName);
        // The lambda reads ReceiptPrinter at call time, which is why ActivateAsync loads the
        // printer before store information.
        StoreInfo = store is null ? null : new StoreInfoViewModel(store, () => ReceiptPrinter.SavedPaperMm);
        Preferences = store is null ? null : new PreferencesViewModel(store, session);
        Categories = categories is null ? null : new CategoriesViewModel(categories);
        Racks = racks is null ? null : new RacksViewModel(racks);
        _businessProfiles = businessProfiles;
        // When a profile store exists, racks stay hidden until ActivateAsync reads the profile.
        _showRacks = Racks is not null && businessProfiles is null;
        LabelPrinter = labels is null ? null : new LabelPrinterViewModel(labels, counterName);
        // Cashier administration needs a session as well, so without one the section shows the
        // placeholder.
        Cashiers = cashiers is null || session is null ? null : new CashiersViewModel(cashiers, session, licence);

        // Categories' show/hide toggle feeds this module's keyboard-shortcuts card live.
        if (Categories is not null)
        {
            // The string compared is "Shortcuts", which the child panes share by name, so a
            // child's card change re-raises this Shortcuts.
            Categories.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Shortcuts)) OnPropertyChanged(nameof(Shortcuts));
            };
        }
        if (Racks is not null)
        {
            Racks.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Shortcuts)) OnPropertyChanged(nameof(Shortcuts));
            };
        }
        if (Cashiers is not null)
        {
            Cashiers.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Shortcuts)) OnPropertyChanged(nameof(Shortcuts));
            };
        }

        // With no session, the owner-only sections are offered.
        _groups = BuildGroups(session?.IsOwner ?? true);
        // Store information is always the first item of the first group, so this never indexes an
        // empty list.
        _selected = _groups[0].Items[0];
    }

    /// <summary>Backups show to the owner only, and only while the licence allows cloud backup.</summary>
    private bool ShowBackups(bool isOwner)
    {
        // With no licence gate, backups are shown; without a Backups pane or for a non-owner, they
        // never are.
        if (Backups is not null && isOwner)
            return _licence?.Has("cloud_backup") ?? true;
        return false;
    }

    private IReadOnlyList<SettingsRailGroup> BuildGroups(bool isOwner)
    {
        // Example: an owner whose licence lacks cloud_backup, with racks and a profile store, gets
        // Store information, Product categories, POS preferences, Cashiers and Business features.
        // Racks is omitted because _showRacks starts false, and Backups fails the licence check.
        var store = new SettingsRailGroup("Store", "All counters",
        [
            new SettingsRailItem(SettingsSection.StoreInformation, "Store information"),
            new SettingsRailItem(SettingsSection.Categories, "Product categories"),
            .. (_showRacks ? new[] { new SettingsRailItem(SettingsSection.Racks, "Racks") } : []),
            new SettingsRailItem(SettingsSection.Preferences, "POS preferences"),
            new SettingsRailItem(SettingsSection.Cashiers, "Cashiers"),
            .. (BusinessFeatures is not null && isOwner
                ? new[] { new SettingsRailItem(SettingsSection.BusinessFeatures, "Business features") } : []),
            .. (ShowBackups(isOwner) ? new[] { new SettingsRailItem(SettingsSection.Backups, "Backups") } : []),
        ]);
        var counter = new SettingsRailGroup("This counter", CounterName,
        [
            new SettingsRailItem(SettingsSection.ReceiptPrinter, "Receipt printer"),
            new SettingsRailItem(SettingsSection.LabelPrinter, "Label printer"),
        ]);
        // The Application group appears only when an update centre exists, and its subtitle is the
        // app's version text.
        var application = Updates is null
            ? []
            : new[] { new SettingsRailGroup("Application", Updates.App.VersionText, [new SettingsRailItem(SettingsSection.About, "About POS Desktop")]) };
        return [store, counter, .. application];
    }

    public ModuleId Id => ModuleId.Settings;
    public string Title => "Settings";
    public string CounterName { get; }

    /// <summary>The shortcut card: the open prompt's answer keys (replacing the card), or — for the
    /// Categories / Racks / Cashiers panes on screen — the pane's own keys, else the form keys.</summary>
    public IReadOnlyList<ShortcutHint> Shortcuts
    {
        // The checks run in priority order: the open prompt first, then the panes with their own
        // cards, then the preferences tabs, then a plain form.
        get
        {
            if (IsUnsavedOpen) return DialogKeys;
            if (Selected.Section == SettingsSection.Categories && Categories is not null)
                return Categories.Shortcuts;
            if (Selected.Section == SettingsSection.Racks && Racks is not null)
                return Racks.Shortcuts;
            if (Selected.Section == SettingsSection.Cashiers && Cashiers is not null)
                return Cashiers.Shortcuts;
            if (IsPreferences) return PreferencesKeys;
            // About and Backups have no CurrentForm, so they show an empty card.
            return CurrentForm is not null ? FormKeys : [];
        }
    }

    public BusinessFeaturesViewModel? BusinessFeatures { get; }

    public BackupsViewModel? Backups { get; }

    public StoreInfoViewModel? StoreInfo { get; }
    public CategoriesViewModel? Categories { get; }
    public PreferencesViewModel? Preferences { get; }
    public ReceiptPrinterViewModel ReceiptPrinter { get; }
    public LabelPrinterViewModel? LabelPrinter { get; }
    public CashiersViewModel? Cashiers { get; }
    public RacksViewModel? Racks { get; }
    public UpdateCenter? Updates { get; }

    /// <summary>A section's open dialog — the rail's save-or-stay prompt, or a ceremony one (new
    /// category, delete cashier…) owning Esc and tab-order shortcuts.</summary>
    public bool HasOpenDialog => IsUnsavedOpen
        || (Categories is { } c && (c.IsAddOpen || c.IsDeleteOpen))
        || (Racks is { } rk && (rk.IsAddOpen || rk.IsDeleteOpen))
        || (Cashiers is { } cashiers && cashiers.IsDialogOpen);

    /// <summary>Forwarded from the receipt printer section: raised after its settings are saved.</summary>
    public event Action? PrinterSaved
    {
        // Subscribers attach straight to the receipt printer's Saved event; this module keeps no
        // handler list of its own.
        add => ReceiptPrinter.Saved += value;
        remove => ReceiptPrinter.Saved -= value;
    }

    public bool IsStoreInformation => Selected.Section == SettingsSection.StoreInformation && StoreInfo is not null;
    public bool IsCategories => Selected.Section == SettingsSection.Categories && Categories is not null;
    public bool IsPreferences => Selected.Section == SettingsSection.Preferences && Preferences is not null;
    public bool IsReceiptPrinter => Selected.Section == SettingsSection.ReceiptPrinter;

    /// <summary>Re-discovers the selected section's printers (the toolbar's Refresh).</summary>
    public Task RefreshPrintersAsync() => Selected.Section switch
    {
        SettingsSection.ReceiptPrinter => ReceiptPrinter.RefreshPrintersAsync(),
        SettingsSection.LabelPrinter when LabelPrinter is not null => LabelPrinter.RefreshPrintersAsync(),
        _ => Task.CompletedTask,
    };
    public bool IsLabelPrinter => Selected.Section == SettingsSection.LabelPrinter && LabelPrinter is not null;
    public bool IsCashiers => Selected.Section == SettingsSection.Cashiers && Cashiers is not null;
    public bool IsAbout => Selected.Section == SettingsSection.About && Updates is not null;
    public bool IsBusinessFeatures => Selected.Section == SettingsSection.BusinessFeatures && BusinessFeatures is not null;
    public bool IsRacks => Selected.Section == SettingsSection.Racks && Racks is not null;
    public bool IsBackups => Selected.Section == SettingsSection.Backups && Backups is not null;
    /// <summary>
    /// True when the selected section's pane was not built, for example Store information with no
    /// store service. This shows the placeholder.
    /// </summary>
    public bool IsNotBuilt => !IsStoreInformation && !IsCategories && !IsPreferences
        && !IsReceiptPrinter && !IsLabelPrinter && !IsCashiers && !IsAbout && !IsBusinessFeatures
        && !IsRacks && !IsBackups;

    public string PlaceholderTitle => Selected.Label;
    public string PlaceholderText => "This section needs the store database.";

    /// <summary>The section on screen; null for About and Backups.</summary>
    public ISettingsSection? Current => Selected.Section switch
    {
        SettingsSection.StoreInformation => StoreInfo,
        SettingsSection.Categories => Categories,
        SettingsSection.Preferences => Preferences,
        SettingsSection.ReceiptPrinter => ReceiptPrinter,
        SettingsSection.Cashiers => Cashiers,
        SettingsSection.BusinessFeatures => BusinessFeatures,
        SettingsSection.Racks => Racks,
        SettingsSection.About => null,
        SettingsSection.Backups => null,
        _ => LabelPrinter,
    };

    /// <summary>The section on screen when it is a plain form; null for the panes that carry their
    /// own shortcuts (Categories, Cashiers, Racks) and for About.</summary>
    public ISettingsSection? CurrentForm => Selected.Section switch
    {
        SettingsSection.Categories or SettingsSection.Cashiers or SettingsSection.About or SettingsSection.Racks => null,
        _ => Current,
    };

    /// <summary>
    /// Shown in the prompt body under UnsavedTitle.
    /// </summary>
    public string UnsavedText => "You changed this section but haven't saved it.";

    /// <summary>Reads each section, then rebuilds the rail from what was read and moves off a
    /// section that is no longer offered.</summary>
    public async Task ActivateAsync()
    {
        // The printer reads first — store information reads its saved paper width.
        await ReceiptPrinter.LoadAsync();
        // Apart from the printer, the section reads are started together and awaited as a group.
        var reads = new List<Task>();
        if (StoreInfo is not null) reads.Add(StoreInfo.LoadAsync());
        if (Categories is not null) reads.Add(Categories.LoadAsync());
        if (Preferences is not null) reads.Add(Preferences.LoadAsync());
        if (Racks is not null) reads.Add(Racks.LoadAsync());
        if (LabelPrinter is not null) reads.Add(LabelPrinter.LoadAsync());
        if (Cashiers is not null) reads.Add(Cashiers.LoadAsync());
        if (BusinessFeatures is not null) reads.Add(BusinessFeatures.LoadAsync());
        await Task.WhenAll(reads);

        // Racks wants a fresh read of the business profile. A failed read is just "off",
        // never a pane that will not open.
        if (Racks is not null && _businessProfiles is not null)
        {
            try
            {
                // Loaded after the section reads, so Racks' rail entry reflects the latest
                // profile.
                var profile = await _businessProfiles.GetAsync();
                _showRacks = profile.IsOn("generic_rack");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { _showRacks = false; }
        }

        // Ownership is re-read on each activation, so a session change alters which owner-only
        // items are built.
        var owner = _session?.IsOwner ?? true;
        var groups = BuildGroups(owner);
        // Comparing the flattened item sequences keeps the rail in place when nothing was added or
        // removed.
        if (!groups.SelectMany(g => g.Items).SequenceEqual(Groups.SelectMany(g => g.Items)))
            Groups = groups;
        // Runs after the rail rebuild on every activation.
        BusinessFeatures?.RefreshRules();
        // This load is not awaited, so activation returns before backups finish reading.
        if (ShowBackups(owner)) Backups!.LoadAsync();
        // Each condition matches one conditional rail item: Business features for non-owners,
        // Backups without licence, and Racks once the profile turns it off.
        if ((!owner && Selected.Section == SettingsSection.BusinessFeatures)
            || (!ShowBackups(owner) && Selected.Section == SettingsSection.Backups)
            || (!_showRacks && Selected.Section == SettingsSection.Racks))
            // A section no longer on the rail falls back to the first item.
            Selected = Groups[0].Items[0];
    }

    [RelayCommand]
    private void Choose(SettingsRailItem item)
    {
        // Re-choosing the selected item neither prompts nor re-raises the selection properties.
        if (item == Selected) return;
        // The switch is passed in as the proceed action. If CanLeave returns true the switch
        // happens on the next line; otherwise it runs only after the prompt is answered.
        if (!CanLeave(() => Selected = item)) return;
        Selected = item;
    }

    /// <summary>The rail's leave check — and the seam that lets another module's rail (Shop
    /// management's) ask before switching here.</summary>
    public bool CanLeave(Action proceed)
    {
        // A clean section, or no section (About, Backups), leaves straight away without storing
        // proceed.
        if (Current is not { IsDirty: true }) return true;
        _afterLeave = proceed;
        // Uses the label of the section being left, since Selected has not changed yet.
        UnsavedTitle = $"Save changes to {Selected.Label}?";
        IsUnsavedOpen = true;
        return false;
    }

    [RelayCommand]
    private async Task SaveAndLeaveAsync()
    {
        // With no section there is nothing to save; a save already running makes repeat presses
        // no-ops.
        if (Current is not { } section || IsUnsavedBusy) return;
        IsUnsavedBusy = true;
        try
        {
            // A failed save keeps the section on screen — deliberately no banner.
            if (!await section.SaveChangesAsync())
            {
                // The prompt closes and the pending switch is dropped, so the user stays on the
                // unsaved section.
                IsUnsavedOpen = false;
                _afterLeave = null;
                return;
            }
        }
        finally { IsUnsavedBusy = false; }
        // Called after the finally block, so IsUnsavedBusy is already false when the switch runs.
        Leave();
    }

    [RelayCommand]
    private void DiscardAndLeave()
    {
        // The section's edits are reverted before the stored switch runs, so a later return to it
        // shows saved values.
        Current?.DiscardChanges();
        Leave();
    }

    [RelayCommand]
    private void Stay()
    {
        // Closing without running the stored action leaves the selection and the section's edits
        // as they were.
        IsUnsavedOpen = false;
        _afterLeave = null;
    }

    private void Leave()
    {
        IsUnsavedOpen = false;
        // The action is cleared before it runs, so a proceed that calls CanLeave again can store a
        // new action without it being wiped afterwards.
        var proceed = _afterLeave;
        _afterLeave = null;
        proceed?.Invoke();
    }

    /// <summary>
    /// Scanned codes reach this module but are ignored on every section.
    /// </summary>
    public void OnScanned(string code) { }
}
