/*
 * Keeps the whole catalogue in memory and derives the visible rows from it, first by the active
 * category chip and then by the search text, re-running the filter whenever either changes.
 * ActivateAsync reads the business-profile switches and then calls ReloadAsync, which fetches
 * products and categories, rebuilds the chips and re-applies the filter while keeping the selected
 * product by id. Add, Edit and Labels open at most one panel at a time, either the product form or
 * the label editor, and the licence gates all three. Closing the form after a save reloads the
 * list with that product selected, and closing the label editor hands its request to the queue. A
 * barcode scan goes to the open form, or else narrows the list to the scanned code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Catalog;
using Pos.Core.Labels;
using Pos.Core.Licensing;
using Pos.Core.Settings;
using Pos.Presentation.Shell;
using Pos.Presentation.Settings;

namespace Pos.Presentation.Products;

/// <summary>The Products module: header (title, live count, search, Add), category chip row + a "More ▾"
/// popover, and the products table with the edit/detail panel. Search and the active chip filter the
/// loaded list locally.</summary>
public sealed partial class ProductsViewModel : ObservableObject, IModule, IScanTarget, IDialogHost
{
    /// <summary>
    /// Number of categories shown as chips beside "All"; with 10 categories, 6 become chips and 4
    /// go under More.
    /// </summary>
    public const int ChipLimit = 6;

    /// <summary>Counts are formatted culture-invariantly.</summary>
    private static readonly CultureInfo Display = CultureInfo.InvariantCulture;

    private readonly IProductCatalog _catalog;
    private readonly ILabelPrinterSetup? _labelSetup;
    private readonly ILicenceGate _licence;
    private readonly ICategoryAdmin? _categoryAdmin;
    private readonly IRackAdmin? _rackAdmin;
    private readonly IBusinessProfileStore? _businessProfiles;
    /// <summary>
    /// The full list from the last successful load; Rows is always a filtered view of it, and a
    /// failed reload leaves it as it was.
    /// </summary>
    private IReadOnlyList<ProductListItem> _all = [];

    [ObservableProperty] private bool _wideStockColumn;
    [ObservableProperty] private IReadOnlyList<ProductListItem> _rows = [];
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EditCommand), nameof(LabelsCommand))]
    private ProductListItem? _selectedRow;
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// Starts with a single "All" chip so that Chips[0] exists before the first load; OnScanned and
    /// ReloadAsync both rely on it.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<CategoryChip> _chips = [new(null, "All", 0)];
    [ObservableProperty] private IReadOnlyList<CategoryChip> _moreChips = [];
    [ObservableProperty] private CategoryChip? _activeChip;
    [ObservableProperty] private bool _isMoreOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Shortcuts), nameof(IsFormOpen))]
    private ProductFormViewModel? _form;
    [ObservableProperty] private string? _loadError;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Shortcuts), nameof(IsLabelsOpen))]
    private PrintLabelsViewModel? _labels;
    [ObservableProperty] private bool _showGenericAndRack;

    public ProductsViewModel(IProductCatalog catalog, ILabelPrinterSetup? labelSetup = null,
        LabelPrintQueue? labelQueue = null, ILicenceGate? licence = null,
        IBusinessProfileStore? businessProfiles = null, ICategoryAdmin? categoryAdmin = null,
        IRackAdmin? rackAdmin = null)
    {
        _catalog = catalog;
        // Full CRUD is optional: a catalog that supports it brings it along, and a catalog that
        // doesn't leaves the buttons inert rather than the module broken.
        _categoryAdmin = categoryAdmin ?? catalog as ICategoryAdmin;
        _rackAdmin = rackAdmin ?? catalog as IRackAdmin;
        _businessProfiles = businessProfiles;
        _labelSetup = labelSetup;
        LabelQueue = labelQueue;
        // Falls back to a shared gate, so _licence is never null and the Can* checks can query it
        // directly.
        _licence = licence ?? OpenLicenceGate.Instance;
        // When an entitlement changes underneath an open screen, Add/Edit/Labels re-arm.
        _licence.Changed += (_, _) => { AddCommand.NotifyCanExecuteChanged(); EditCommand.NotifyCanExecuteChanged(); LabelsCommand.NotifyCanExecuteChanged(); };
    }

    /// <summary>The queue that printed-label jobs go to; null when none is wired.</summary>
    public LabelPrintQueue? LabelQueue { get; }

    public ModuleId Id => ModuleId.Products;
    public string Title => "Products";

    /// <summary>The module's local shortcuts, joined into the footer. The label editor takes over the
    /// footer while it's open, and so do its keys.</summary>
    public IReadOnlyList<ShortcutHint> Shortcuts =>
        Labels is { } labels ? labels.Shortcuts :
        Form is null ? ListKeys : FormKeys;

    /// <summary>The edit / detail panel.</summary>
    public bool IsFormOpen => Form is not null;

    /// <summary>IDialogHost: whether the form or the label editor is open.</summary>
    public bool HasOpenDialog => IsFormOpen || IsLabelsOpen;

    /// <summary>The label-printing overlay; while it's open the shell footer is its shortcuts, not the
    /// module's.</summary>
    public bool IsLabelsOpen => Labels is not null;

    public static readonly IReadOnlyList<ShortcutHint> ListKeys =
    [
        new(["F2"], "Search"),
        new(["↑", "↓"], "Move"),
        new(["Enter"], "Edit product"),
        new(["Ctrl", "N"], "Add product"),
    ];

    public static readonly IReadOnlyList<ShortcutHint> FormKeys =
    [
        new(["Tab"], "Next field"),
        new(["Enter"], "Save"),
        new(["Esc"], "Cancel"),
    ];

    /// <summary>Total products across the catalogue (the "n products" pill).</summary>
    public int TotalCount => _all.Count;
    /// <summary>
    /// With 1234 products this gives "1,234 products", whatever the machine's culture.
    /// </summary>
    public string CountText => TotalCount.ToString("N0", Display) + " products";
    public bool HasMore => MoreChips.Count > 0;

    /// <summary>The pill's label: "More" until you've gone into one of its categories.</summary>
    public string MoreLabel => ActiveChip is { Id: not null } c && MoreChips.Contains(c) ? c.Name : "More";
    /// <summary>
    /// The "All" chip has a null Id, so it never counts as a More category even though it is
    /// active.
    /// </summary>
    public bool IsMoreActive => ActiveChip is { Id: not null } moreCandidate && MoreChips.Contains(moreCandidate);

    // The footer restates what's showing as a sentence.
    public string FooterText
    {
        get
        {
            // Search text takes priority over the chip; a search for " asp " with one hit reads: 1
            // product matches "asp" · sorted by name.
            var shown = Rows.Count.ToString("N0", Display);
            var sort = " · sorted by name";
            if (!string.IsNullOrWhiteSpace(SearchText))
                return $"{shown} {(Rows.Count == 1 ? "product matches" : "products match")} \"{SearchText.Trim()}\"{sort}";
            return ActiveChip is { Id: not null } active
                ? $"{shown} {(Rows.Count == 1 ? "product" : "products")} in {active.Name}{sort}"
                : $"Showing all {shown} products{sort}";
        }
    }

    // IsEmpty waits for loading to finish, so a loading table doesn't announce "no matches". An empty
    // catalogue and an empty search get different copy.
    public bool IsEmpty => Rows.Count == 0 && !IsLoading;
    /// <summary>
    /// A total of zero means the catalogue itself is empty, whatever the filter, so that case gets
    /// the "add the first one" copy.
    /// </summary>
    public string EmptyText => TotalCount == 0
        ? "No products yet. Add the first one."
        : "No products match. Check the spelling or choose All.";

    public async Task ActivateAsync()
    {
        if (_businessProfiles is not null)
        {
            try
            {
                // Read before the reload, so that forms opened afterwards use the current pack and
                // generic/rack switches.
                var profile = await _businessProfiles.GetAsync();
                PacksAllowed = profile.IsOn("pack_sizes");
                ShowGenericAndRack = profile.IsOn("generic_rack");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // No profile: the switches keep their current values.
            }
        }
        await ReloadAsync();
    }

    /// <summary>The business mix's pack-size switch: whether the form offers the pack fields.</summary>
    public bool PacksAllowed { get; set; }

    /// <summary>
    /// select names the product id to select after loading; when it is null, the current selection
    /// is carried over by id.
    /// </summary>
    public async Task ReloadAsync(int? select = null)
    {
        // While this is true IsEmpty stays false, so the table doesn't show "no matches" mid-load.
        IsLoading = true;
        LoadError = null;
        try
        {
            _all = await _catalog.ListAsync();
            // Any pack-linked row widens the stock cell for the whole table.
            WideStockColumn = _all.Any(p => p.Packs is not null);
            var categories = await _catalog.CategoriesAsync();
            // Keep the settings tiles in step.
            CategoryTiles.Update(categories);
            // Categories in sort order, then name: the first six as chips, the rest under More.
            var sorted = categories
                .OrderBy(c => c.SortOrder).ThenBy(c => c.Name)
                .Select(c => new CategoryChip(c.Id, c.Name, c.ProductCount))
                .ToList();
            // The All chip counts the loaded products, while each category chip uses the
            // ProductCount the catalogue reports.
            var chips = new List<CategoryChip> { new(null, "All", _all.Count) };
            chips.AddRange(sorted.Take(ChipLimit));
            Chips = chips;
            MoreChips = sorted.Skip(ChipLimit).ToList();
            // Chips are rebuilt as new objects, so the active one is found again by Id; if its
            // category is gone, the selection falls back to All.
            ActiveChip = Chips.Concat(MoreChips).FirstOrDefault(c => c.Id == ActiveChip?.Id) ?? Chips[0];
            OnPropertyChanged(nameof(CountText));
            OnPropertyChanged(nameof(HasMore));
            // Filters explicitly because setting ActiveChip may raise no change when the value
            // compares equal, and the list must still reflect the new _all.
            ApplyFilter(select ?? SelectedRow?.Id);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only the message changes here: _all, Rows and the chips keep their previous values.
            LoadError = "Products couldn't be loaded. Check the connection to the store database.";
        }
        finally
        {
            // Runs on success and failure alike; IsEmpty depends on IsLoading, so it is raised
            // again here.
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    [RelayCommand]
    private void ChooseChip(CategoryChip chip) => ActiveChip = chip;

    [RelayCommand]
    private void ToggleMore() => IsMoreOpen = !IsMoreOpen;

    private bool CanAdd() => _licence.CanWrite;

    [RelayCommand(CanExecute = nameof(CanAdd))]
    private async Task AddAsync()
    {
        // A press while either panel is open is ignored, so only one panel can be open at a time.
        if (Form is null && Labels is null)
            Form = await ProductFormViewModel.ForAddAsync(_catalog, PacksAllowed, ShowGenericAndRack, _categoryAdmin, _rackAdmin);
    }

    // Editing a row is refused under a read-only licence.

    private bool CanEdit(ProductListItem? row) => (row ?? SelectedRow) is not null && _licence.CanWrite;

    /// <summary>
    /// With no row parameter the command acts on SelectedRow; changing SelectedRow re-queries
    /// CanEdit.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task EditAsync(ProductListItem? row)
    {
        var target = row ?? SelectedRow;
        if (target is null || Form is not null || Labels is not null) return;
        SelectedRow = target;
        Form = await ProductFormViewModel.ForEditAsync(_catalog, target.Id, PacksAllowed, ShowGenericAndRack, _categoryAdmin, _rackAdmin);
        // After the reload the old selection survives only if that id is still in the list.
        if (Form is null) await ReloadAsync();   // the row went away
    }

    /// <summary>Print-labels: the editor opens for the target row and stays until it closes. The "labels"
    /// entitlement is the gate.</summary>
    [RelayCommand(CanExecute = nameof(CanPrintLabels))]
    private async Task LabelsAsync(ProductListItem? row)
    {
        var target = row ?? SelectedRow;
        // Repeats the CanPrintLabels conditions, so a direct call without a usable barcode or
        // label setup does nothing.
        if (target is null || _labelSetup is null || Form is not null || Labels is not null || string.IsNullOrEmpty(target.Barcode)) return;
        SelectedRow = target;
        Labels = await PrintLabelsViewModel.OpenAsync(_labelSetup, target,
            // The editor has closed by the time this runs: the job goes to the local queue. No queue is a no-op.
            request => OnLabelsClosed(request));
        // The footer follows the editor's shortcuts.
        Labels.PropertyChanged += (_, e) =>
        {
            // Without this forwarding, the footer would keep showing the editor's first set of
            // keys.
            if (e.PropertyName == nameof(PrintLabelsViewModel.Shortcuts)) OnPropertyChanged(nameof(Shortcuts));
        };
    }

    /// <summary>
    /// All four must hold: label setup, a queue, a barcode on the target row, and both write access
    /// and the labels feature.
    /// </summary>
    private bool CanPrintLabels(ProductListItem? row) =>
        _labelSetup is not null && LabelQueue is not null &&
        !string.IsNullOrEmpty((row ?? SelectedRow)?.Barcode) && _licence.CanWrite &&
        _licence.Has(Pos.Licensing.Features.Labels);

    /// <summary>
    /// The overlay is cleared before the job is enqueued, so the footer and the other panels are
    /// back at once, even while the enqueue is still running.
    /// </summary>
    private async void OnLabelsClosed(LabelPrintRequest? request)
    {
        Labels = null;
        if (request is not null && LabelQueue is not null)
            await LabelQueue.EnqueueAsync(request);
    }

    /// <summary>Barcode hook: a scan in the form goes to the form; otherwise the list narrows to the code,
    /// and an exact single hit is selected.</summary>
    public void OnScanned(string code)
    {
        // The scan is dropped, not passed to the list, while labels are being edited.
        if (Labels is not null) return;   // the editor is modal to the module
        if (Form is not null)
        {
            Form.OnScanned(code);
            return;
        }
        // Resets to All so that the scan searches the whole catalogue; each of these two
        // assignments re-runs the filter.
        ActiveChip = Chips[0];
        SearchText = code.Trim();
        // Because barcodes match by prefix, a code that fits several products selects none of
        // them.
        if (Rows.Count == 1) SelectedRow = Rows[0];
    }

    private async void OnFormClosed(Product? saved)
    {
        Form = null;
        // A null result means the form closed without saving, so the list is left untouched.
        if (saved is null) return;
        // Cleared so the saved product can't be hidden by an old search; this filters the current
        // list once, and the reload then selects the saved id.
        SearchText = string.Empty;
        await ReloadAsync(saved.Id);
    }

    private void ApplyFilter(int? keepSelected)
    {
        // Example: the term "590" matches barcode "5901234" by prefix, ignoring case, and matches
        // names or generic names containing "590" under current-culture comparison.
        IEnumerable<ProductListItem> filtered = _all;
        if (ActiveChip is { Id: { } categoryId })
            filtered = filtered.Where(r => r.CategoryId == categoryId);
        var term = SearchText.Trim();
        if (term.Length > 0)
            filtered = filtered.Where(r =>
                r.Name.Contains(term, System.StringComparison.CurrentCultureIgnoreCase) ||
                (r.Barcode is not null && r.Barcode.StartsWith(term, System.StringComparison.OrdinalIgnoreCase)) ||
                r.HasBarcode(term) ||   // a pack's barcode finds its product
                (r.GenericName?.Contains(term, System.StringComparison.CurrentCultureIgnoreCase) ?? false));
        Rows = filtered.ToList();
        // If the previously selected product is filtered out, the selection becomes null, which
        // disables Edit and Labels.
        SelectedRow = Rows.FirstOrDefault(r => r.Id == keepSelected);
        OnPropertyChanged(nameof(FooterText));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyText));
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter(SelectedRow?.Id);

    partial void OnActiveChipChanged(CategoryChip? value)
    {
        // Choosing any chip, including one inside the popover, closes the More popover.
        IsMoreOpen = false;
        OnPropertyChanged(nameof(MoreLabel));
        OnPropertyChanged(nameof(IsMoreActive));
        ApplyFilter(SelectedRow?.Id);
    }

    partial void OnFormChanged(ProductFormViewModel? oldValue, ProductFormViewModel? newValue)
    {
        // Unsubscribes the old form so a form that is no longer shown can't close the current one;
        // OnFormClosed sets Form to null, which runs this detach.
        if (oldValue is not null) oldValue.Closed -= OnFormClosed;
        if (newValue is not null) newValue.Closed += OnFormClosed;
    }
}
