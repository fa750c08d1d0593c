/*
 * Runs the inventory screen. ReloadAsync fetches the catalog, the categories and the last
 * HistoryDays days of movements into _all and _history. ApplyStockFilter and ApplyHistoryFilter
 * then turn those cached lists into Rows and HistoryRows each time a chip, the search text, the
 * low-stock toggle or the history filter changes. Scans, adjusting, receiving and supplier returns
 * do nothing while an AdjustStockViewModel dialog is open. After a saved dialog closes, the screen
 * reloads and reselects the edited product. Receiving and returns stay off until ConnectReceiving
 * and ConnectReturns supply their predicates.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Abstractions;
using Pos.Core.Catalog;
using Pos.Core.Inventory;
using Pos.Core.Licensing;
using Pos.Presentation.Products;
using Pos.Presentation.Settings;
using Pos.Presentation.Shell;

namespace Pos.Presentation.Inventory;

public sealed partial class InventoryViewModel : ObservableObject, IModule, IScanTarget, IDialogHost
{
    /// <summary>
    /// Passed to HistoryAsync and repeated in HistoryFooter, so the two always agree on the window.
    /// </summary>
    public const int HistoryDays = 7;
    /// <summary>
    /// Counts and times use the invariant culture, so "N0" gives 1,234 whatever the machine's
    /// culture.
    /// </summary>
    private static readonly CultureInfo Display = CultureInfo.InvariantCulture;

    private readonly IProductCatalog _catalog;
    private readonly IInventory _inventory;
    private readonly IClock _clock;
    /// <summary>
    /// Recomputed on each reload: true when any loaded product has Packs.
    /// </summary>
    [ObservableProperty] private bool _wideStockColumn;
    private readonly ILicenceGate _licence;
    /// <summary>
    /// The full catalog from the last load. Counts and filters read this list, never Rows.
    /// </summary>
    private IReadOnlyList<ProductListItem> _all = [];
    private IReadOnlyList<MovementItem> _history = [];
    /// <summary>
    /// Called each time CanReceiveGoods is read. While null, receiving reads as false.
    /// </summary>
    private Func<bool>? _canReceive;
    private Func<bool>? _canReturn;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(Shortcuts), nameof(CountText), nameof(IsHistory), nameof(IsStockLevels), nameof(IsExpiry))] private InventoryTab _tab;
    /// <summary>
    /// CanAdjust falls back to SelectedRow, so a change here must re-query AdjustCommand.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(AdjustCommand))] private ProductListItem? _selectedRow;
    [ObservableProperty] private IReadOnlyList<ProductListItem> _rows = [];
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// Until the first reload, only "All" exists and its count shows 0.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<CategoryChip> _chips = [new(null, "All", 0)];
    [ObservableProperty] private IReadOnlyList<CategoryChip> _moreChips = [];
    [ObservableProperty] private CategoryChip? _activeChip;
    public ExpiryListViewModel? Expiry { get; }
    /// <summary>
    /// Shown when an expiry service exists and either receiving is allowed or there are batches to
    /// list.
    /// </summary>
    public bool ShowExpiryTab => Expiry is not null && (CanReceiveGoods || Expiry.HasBatches);
    public string ExpiryTabText
    {
        get
        {
            var expiry = Expiry;
            // For example, an AttentionCount of 3 gives "Expiry · 3", and 0 gives plain "Expiry".
            return expiry is not null && expiry.AttentionCount > 0 ? $"Expiry · {expiry.AttentionCount}" : "Expiry";
        }
    }
    [ObservableProperty] private bool _isMoreOpen;
    [ObservableProperty] private bool _lowOnly;
    [ObservableProperty] private IReadOnlyList<HistoryRow> _historyRows = [];
    [ObservableProperty] private string _historySearch = string.Empty;
    [ObservableProperty] private HistoryFilter _historyFilter;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(Shortcuts), nameof(IsDialogOpen))]
    private AdjustStockViewModel? _dialog;
    [ObservableProperty] private string? _loadError;

    public InventoryViewModel(IProductCatalog catalog, IInventory inventory, IClock clock,
        ILicenceGate? licence = null, IExpiry? expiry = null)
    {
        // Without an IExpiry, Expiry stays null, so the expiry tab is hidden and scans never go
        // there.
        Expiry = expiry is null ? null : new ExpiryListViewModel(expiry);
        // A missing licence gate falls back to OpenLicenceGate.Instance.
        _catalog = catalog; _inventory = inventory; _clock = clock; _licence = licence ?? OpenLicenceGate.Instance;
        // CanAdjust reads _licence.CanWrite, so the adjust command is re-queried whenever the
        // licence changes.
        _licence.Changed += (_, _) => AdjustCommand.NotifyCanExecuteChanged();
    }
    public ModuleId Id => ModuleId.Inventory;
    public string Title => "Inventory";
    /// <summary>
    /// An open dialog's keys win over the active tab's keys.
    /// </summary>
    public IReadOnlyList<ShortcutHint> Shortcuts => Dialog is not null ? DialogKeys : Tab switch
    {
        InventoryTab.History => HistoryKeys,
        InventoryTab.Expiry => ExpiryKeys,
        _ => StockKeys,
    };
    public bool IsHistory => Tab == InventoryTab.History;
    public bool IsStockLevels => Tab == InventoryTab.StockLevels;
    public bool IsExpiry => Tab == InventoryTab.Expiry;

    public static readonly IReadOnlyList<ShortcutHint> StockKeys = new ShortcutHint[]
    {
        new(["F2"], "Search"), new(["↑", "↓"], "Move"), new(["Enter"], "Adjust stock"),
    };
    public static readonly IReadOnlyList<ShortcutHint> HistoryKeys = new ShortcutHint[]
    {
        new(["F2"], "Search"), new(["↑", "↓"], "Scroll"),
    };
    private static readonly IReadOnlyList<ShortcutHint> ExpiryKeys = new ShortcutHint[]
    {
        new(["F2"], "Search"), new(["↑", "↓"], "Scroll"),
    };
    public static readonly IReadOnlyList<ShortcutHint> DialogKeys = new ShortcutHint[]
    {
        new(["Tab"], "Next field"),
        new(["Enter"], "Save"),
        new(["Esc"], "Cancel"),
    };

    /// <summary>
    /// CanReceiveGoods is computed by the predicate on every read, so bindings and the command are
    /// told to re-read it each time the module is shown.
    /// </summary>
    public async Task ActivateAsync()
    {
        OnPropertyChanged(nameof(CanReceiveGoods));
        ReceiveGoodsCommand.NotifyCanExecuteChanged();
        await ReloadAsync();
    }

    public event Action? ReceiveGoodsRequested;
    public event Action<ExpiryRow>? ReturnToSupplierRequested;
    /// <summary>
    /// Raising CanReturnToSupplier makes bound views read the new predicate.
    /// </summary>
    public void ConnectReturns(Func<bool> canReturn) { _canReturn = canReturn; OnPropertyChanged(nameof(CanReturnToSupplier)); }
    public bool CanReturnToSupplier => _canReturn?.Invoke() == true;
    [RelayCommand]
    private void ReturnToSupplier(ExpiryRowView? row)
    {
        // Acts only when the row has a batch, returns are allowed and no dialog is open.
        if (row?.Row.Batch is { } && CanReturnToSupplier && Dialog is null) ReturnToSupplierRequested?.Invoke(row.Row);
    }
    public void ConnectReceiving(Func<bool> canReceive)
    {
        // ShowExpiryTab also depends on CanReceiveGoods, so it is raised as well.
        _canReceive = canReceive; OnPropertyChanged(nameof(CanReceiveGoods)); OnPropertyChanged(nameof(ShowExpiryTab));
    }
    public bool CanReceiveGoods => _canReceive?.Invoke() == true;

    [RelayCommand(CanExecute = nameof(CanReceiveGoods))]
    private void ReceiveGoods()
    {
        // The CanExecute check alone does not block this while the adjust dialog is open, hence
        // the extra guard.
        if (Dialog is null) ReceiveGoodsRequested?.Invoke();
    }

    /// <summary>
    /// select is a product id to focus after loading. When it is null, the current selection is
    /// kept if it is still visible.
    /// </summary>
    public async Task ReloadAsync(int? select = null)
    {
        // The error is cleared first, so a successful retry hides the old message.
        LoadError = null;
        try
        {
            _all = await _catalog.ListAsync();
            WideStockColumn = _all.Any(p => p.Packs is not null);
            var categories = await _catalog.CategoriesAsync();
            CategoryTiles.Update(categories);
            var cats = categories
                .OrderBy(c => c.SortOrder).ThenBy(c => c.Name)
                .Select(c => new CategoryChip(c.Id, c.Name, c.ProductCount)).ToList();
            // For example, with 10 categories, Chips holds "All" plus the first 6 by SortOrder and
            // then Name, and MoreChips holds the other 4.
            var ordered = new List<CategoryChip> { new(null, "All", _all.Count) };
            ordered.AddRange(cats.Take(ProductsViewModel.ChipLimit));
            Chips = ordered;
            MoreChips = cats.Skip(ProductsViewModel.ChipLimit).ToList();
            // Chips are rebuilt on each load, so the active chip is matched again by Id. If its
            // category is gone, or no chip was active, it falls back to "All".
            ActiveChip = (Chips.Concat(MoreChips)).FirstOrDefault(c => c.Id == ActiveChip?.Id) ?? Chips[0];
            _history = await _inventory.HistoryAsync(HistoryDays);
            OnPropertyChanged(nameof(CountText));
            OnPropertyChanged(nameof(HasMore));
            // Runs explicitly because assigning ActiveChip above may not trigger its change
            // handler.
            ApplyStockFilter(select ?? SelectedRow?.Id);
            ApplyHistoryFilter();
            if (Expiry is not null)
            {
                // CountText is raised again after the expiry list reloads, because on the Expiry
                // tab the count comes from it.
                await Expiry.ReloadAsync();
                OnPropertyChanged(nameof(ShowExpiryTab));
                OnPropertyChanged(nameof(ExpiryTabText));
                OnPropertyChanged(nameof(CountText));
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { LoadError = "Inventory couldn't be loaded. Check the connection to the store database."; }
    }

    [RelayCommand] private void ShowTab(InventoryTab tab) => Tab = tab;
    [RelayCommand] private void ChooseChip(CategoryChip chip) => ActiveChip = chip;
    [RelayCommand] private void ToggleMore() => IsMoreOpen = !IsMoreOpen;
    [RelayCommand] private void ChooseHistoryFilter(HistoryFilter filter) => HistoryFilter = filter;

    /// <summary>
    /// Uses the command parameter when one is given, otherwise the selection. Both require write
    /// access from the licence.
    /// </summary>
    private bool CanAdjust(ProductListItem? row) => (row ?? SelectedRow) is not null && _licence.CanWrite;

    [RelayCommand(CanExecute = nameof(CanAdjust))]
    private void Adjust(ProductListItem? row)
    {
        var target = row ?? SelectedRow;
        if (target is null || Dialog is not null) return;
        // SuppliersAvailable is copied when the dialog opens and is not updated afterwards.
        Dialog = new AdjustStockViewModel(_inventory, target) { SuppliersAvailable = CanReceiveGoods };
    }

    public bool IsDialogOpen => Dialog is not null;
    public bool HasOpenDialog => IsDialogOpen;
    public void OnScanned(string code)
    {
        if (Dialog is not null) return;
        // History searches product names and bill numbers, so a scanned barcode is turned into the
        // product name. An unknown code is searched as typed.
        if (IsHistory) { HistorySearch = _all.FirstOrDefault(r => r.HasBarcode(code.Trim()))?.Name ?? code.Trim(); return; }
        if (IsExpiry && Expiry is not null)
        { Expiry.SearchText = _all.FirstOrDefault(r => r.HasBarcode(code.Trim()))?.Name ?? code.Trim(); return; }
        // Clears the category and low-stock filters so they cannot hide the scanned product. Each
        // assignment reruns the filter, so Rows is current on the next line.
        ActiveChip = Chips[0]; LowOnly = false; SearchText = code.Trim();
        // Exactly one match is selected so Enter can adjust it at once.
        if (Rows.Count == 1) SelectedRow = Rows[0];
    }

    partial void OnSearchTextChanged(string value) => ApplyStockFilter(SelectedRow?.Id);
    partial void OnActiveChipChanged(CategoryChip? value)
    {
        IsMoreOpen = false; OnPropertyChanged(nameof(MoreLabel)); OnPropertyChanged(nameof(IsMoreActive));
        ApplyStockFilter(SelectedRow?.Id);
    }
    partial void OnLowOnlyChanged(bool value) => ApplyStockFilter(SelectedRow?.Id);
    partial void OnHistorySearchChanged(string value) => ApplyHistoryFilter();
    partial void OnHistoryFilterChanged(HistoryFilter value) => ApplyHistoryFilter();
    /// <summary>
    /// Moves the Closed subscription so that only the current dialog can report closing.
    /// </summary>
    partial void OnDialogChanged(AdjustStockViewModel? oldValue, AdjustStockViewModel? newValue)
    {
        if (oldValue is not null) oldValue.Closed -= OnDialogClosed;
        if (newValue is not null) newValue.Closed += OnDialogClosed;
    }

    public bool HasMore => MoreChips.Count > 0;
    /// <summary>
    /// Names the active chip when it lives in the overflow list, so the More button shows which
    /// category is in use.
    /// </summary>
    public string MoreLabel => ActiveChip is { Id: { } } m && MoreChips.Contains(m) ? m.Name : "More";
    public bool IsMoreActive => ActiveChip is { Id: { } } m && MoreChips.Contains(m);
    /// <summary>
    /// Stock counts come from _all, so filters and search never change them.
    /// </summary>
    public string CountText => IsExpiry && Expiry is not null ? Expiry.CountText
        : IsHistory
        ? "Every stock movement · read-only"
        : $"{_all.Count.ToString("N0", Display)} products · {_all.Count(r => r.IsLowStock)} low stock · {_all.Count(r => r.IsOutOfStock)} out of stock";

    /// <summary>
    /// Takes the product id before clearing Dialog, because Dialog is null afterwards. ReloadAsync
    /// catches its own failures, so this async void handler does not throw from the reload.
    /// </summary>
    private async void OnDialogClosed(bool saved)
    {
        var focus = Dialog?.Product.Id;
        Dialog = null; if (saved) await ReloadAsync(focus);
    }

    /// <summary>
    /// The filters chain as category, then low or out of stock, then search. The search term
    /// matches a name or generic-name substring, a barcode prefix, or any barcode through
    /// HasBarcode.
    /// </summary>
    private void ApplyStockFilter(int? keepSelected)
    {
        IEnumerable<ProductListItem> q = _all;
        if (ActiveChip?.Id is { } categoryId) q = q.Where(r => r.CategoryId == categoryId);
        if (LowOnly) q = q.Where(r => r.IsLowStock || r.IsOutOfStock);
        var term = SearchText.Trim();
        if (term.Length > 0)
            q = q.Where(r => r.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || (r.Barcode is not null && r.Barcode.StartsWith(term, StringComparison.OrdinalIgnoreCase))
                || r.HasBarcode(term) || (r.GenericName?.Contains(term, StringComparison.CurrentCultureIgnoreCase) ?? false));
        // SelectedRow becomes null when the kept product is filtered out, which disables
        // AdjustCommand.
        Rows = [.. q];
        SelectedRow = Rows.FirstOrDefault(r => r.Id == keepSelected);
        OnPropertyChanged(nameof(FooterText)); OnPropertyChanged(nameof(IsStockEmpty));
    }

    /// <summary>
    /// Sales includes sale returns, and Adjustments covers StockIn and StockOut. Purchases appear
    /// only under the default filter.
    /// </summary>
    private void ApplyHistoryFilter()
    {
        IEnumerable<MovementItem> q = _history;
        q = HistoryFilter switch
        {
            HistoryFilter.Sales => q.Where(m => m.Kind is MovementKind.Sale or MovementKind.Return),
            HistoryFilter.Adjustments => q.Where(m => m.Kind is MovementKind.In or MovementKind.Out),
            _ => q,
        };
        // A leading '#' is dropped, so "#1042" matches a bill number containing "1042".
        var term = HistorySearch.Trim().TrimStart('#');
        if (term.Length > 0)
            q = q.Where(m => m.ProductName.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || (m.BillNo is not null && m.BillNo.Contains(term, StringComparison.OrdinalIgnoreCase)));
        // Reads the clock once so every row is labelled against the same moment.
        var now = _clock.Now;
        // A positive delta gets "+" and zero or negative gets "−", followed by the absolute
        // amount. The unit is the plural of the product's smallest pack when it has Packs,
        // otherwise the plural of the movement's unit.
        HistoryRows = [.. q.Select(m => new HistoryRow(
            m.Id, WhenText(m.AtUtc, now), m.ProductName,
            m.Kind, m.Kind switch
            {
                MovementKind.In => "Stock in",
                MovementKind.Out => "Stock out",
                MovementKind.Purchase => m.Delta > 0 ? "Received" : "Receipt reversed",
                MovementKind.Return => "Return",
                MovementKind.ToSupplier => "Return to supplier",
                _ => "Sale",
            },
            (m.Delta > 0 ? "+" : "−") + ProductRules.FormatAmount(Math.Abs(m.Delta)), m.Delta > 0,
            m.Reason, m.Note, m.BillNo, ProductRules.FormatAmount(m.QtyAfter),
            _all.FirstOrDefault(p => p.Id == m.ProductId)?.Packs is { } pk
                ? PackSizes.Plural(pk.Smallest.Name) : Units.Plural(m.Unit)))];
        OnPropertyChanged(nameof(HistoryFooter)); OnPropertyChanged(nameof(IsHistoryEmpty));
    }

    public string FooterText
    {
        get
        {
            var n = Rows.Count.ToString("N0", Display);
            // For example, 3 rows for "milk " reads: 3 products match "milk" · sorted by name.
            if (!string.IsNullOrWhiteSpace(SearchText))
                return $"{n} {(Rows.Count == 1 ? "product matches" : "products match")} \"{SearchText.Trim()}\"" + " · sorted by name";
            var scope = LowOnly ? "low or out of stock products" : "products";
            var cat = ActiveChip;
            // With a category chosen, the text reads like "12 low or out of stock products in
            // Dairy · sorted by name".
            return cat?.Id is { } ? $"{n} {scope} in {cat.Name}" + " · sorted by name"
                : LowOnly ? $"{n} {scope}" + " · sorted by name"
                : "Showing all " + n + " products · sorted by name";
        }
    }
    public bool IsStockEmpty => Rows.Count == 0;
    /// <summary>
    /// The noun follows the filter and the count, for example "Showing 1 adjustment · last 7 days ·
    /// newest first · read-only".
    /// </summary>
    public string HistoryFooter => $"Showing {HistoryRows.Count.ToString("N0", Display)} " +
        $"{HistoryFilter switch { HistoryFilter.Sales => HistoryRows.Count == 1 ? "sale movement" : "sale movements", HistoryFilter.Adjustments => HistoryRows.Count == 1 ? "adjustment" : "adjustments", _ => HistoryRows.Count == 1 ? "movement" : "movements" }}" +
        $" · last {HistoryDays} days · newest first · read-only";
    public bool IsHistoryEmpty => HistoryRows.Count == 0;

    public static string WhenText(DateTime atUtc, DateTimeOffset now)
    {
        // atUtc is taken as UTC whatever its Kind, then shifted to the offset of now, so day
        // labels follow now's local calendar.
        var at = new DateTimeOffset(DateTime.SpecifyKind(atUtc, DateTimeKind.Utc)).ToOffset(now.Offset);
        var time = at.ToString("h:mm tt", Display);
        // Compares calendar dates, not elapsed hours. At 23:30 UTC with a +02:00 offset the time
        // becomes 1:30 AM the next day, which reads "Today" later that local day. A gap of two or
        // more days, or a future date, gets the "ddd d MMM" form.
        return (now.Date - at.Date).Days switch
        {
            0 => $"Today, {time}",
            1 => $"Yesterday, {time}",
            _ => at.ToString("ddd d MMM", Display) + ", " + time,
        };
    }
}
