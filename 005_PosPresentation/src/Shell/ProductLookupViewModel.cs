/*
 * Loads the product list once, plus a shop-wide expiry report when any product tracks expiry, then
 * filters that in-memory list every time the search text changes, whether it was typed or scanned.
 * Each match becomes a display row with detail, stock, price, optional cost and next-expiry text.
 * Rows are sorted with exact barcode matches first, then name-prefix matches, then by name. Arrow
 * keys move the selection and raise an event for scrolling, and choosing hands the product id to
 * the bill callback, closing only if the callback accepts it.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Billing;
using Pos.Core.Catalog;
using Pos.Core.Inventory;

namespace Pos.Presentation.Shell;

/// <summary>Type a name, a generic name or a barcode and see what is on the shelf
/// with its price and stock.</summary>
public sealed partial class ProductLookupViewModel(
    IProductCatalog catalog, IExpiry? expiry,
    bool showCost, bool showGenericAndRack,
    Func<int, bool>? addToBill, Action close) : ObservableObject, IScanTarget
{
    /// <summary>
    /// Applied after sorting, so the best 50 matches are kept and the rest are dropped.
    /// </summary>
    public const int MaxRows = 50;

    public const string LoadFailed = "The products couldn't be loaded. Check the connection to the store database.";

    private readonly IProductCatalog _catalog = catalog;
    private readonly IExpiry? _expiry = expiry;
    private readonly Func<int, bool>? _addToBill = addToBill;
    private readonly Action _close = close;

    // The list the dialog matches against, loaded once when it opens. In-process, so the
    // filter runs on every keystroke without another trip to the store database.
    private IReadOnlyList<ProductListItem> _products = [];
    /// <summary>
    /// Keyed by product id and holds one row per product: the first row the report lists for it
    /// that has a batch and a quantity above zero.
    /// </summary>
    private Dictionary<int, ExpiryRow> _nextExpiry = [];

    public bool ShowCost { get; } = showCost;

    public bool ShowGenericAndRack { get; } = showGenericAndRack;

    /// <summary>True when this lookup was opened from a bill line and can hand the
    /// chosen product back to it.</summary>
    public bool CanAddToBill => _addToBill is not null;

    /// <summary>The keys shown on the strip: up and down move through the list, Enter
    /// adds to the bill when there is one, and Escape puts it away.</summary>
    public IReadOnlyList<ShortcutHint> Shortcuts => CanAddToBill
        ?
        [
            new(["↑", "↓"], "Choose"), new(["Enter"], "Add to bill"), new(["Esc"], "Close"),
        ]
        :
        [
            new(["↑", "↓"], "Choose"), new(["Esc"], "Close"),
        ];

    /// <summary>
    /// Each change re-evaluates whether ChooseCommand can run, so Enter is enabled only while a row
    /// is selected.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ChooseCommand))]
    public partial LookupRow? Selected { get; set; }

    /// <summary>Empty while fine. When the list can't be loaded this says so, instead of
    /// showing the same "nothing matches" as a search that found nothing.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmptyText))]
    public partial string? LoadError { get; set; }

    public async Task LoadAsync()
    {
        // IsLoading already starts true, and the finally block always clears it, even when loading
        // fails.
        IsLoading = true;
        try
        {
            _products = await _catalog.ListAsync();
            // The expiry report is skipped when no product tracks expiry, since no row would show
            // it.
            if (_expiry is not null && _products.Any(p => p.TrackExpiry))
            {
                // One report for the whole shop, not one per product. If it can't be read
                // the list still works, it just doesn't warn anything.
                try
                {
                    var report = await _expiry.LoadAsync();
                    _nextExpiry = report.Rows
                        .Where(r => r.Batch is not null && r.EstimatedQty > 0)
                        .GroupBy(r => r.Product.Id)
                        .ToDictionary(g => g.Key, g => g.First());
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // A failed report only leaves rows without expiry lines, and the product list
                    // itself still loads.
                    _nextExpiry = [];
                }
            }
            LoadError = null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A missing list shown as "No product matches" would hide the real problem.
            _products = [];
            // EmptyText shows this message ahead of any search result text.
            LoadError = LoadFailed;
        }
        finally { IsLoading = false; }

        // Refilters with whatever was typed or scanned while the list was loading, which would
        // otherwise stay unmatched.
        Apply();
    }

    /// <summary>A barcode goes in the same place as something typed.</summary>
    public void OnScanned(string code) => SearchText = code.Trim();

    #region List

    /// <summary>
    /// A fixed culture keeps the dd/MM/yyyy expiry date from taking the machine's date separators.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Display = System.Globalization.CultureInfo.InvariantCulture;

    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmptyText))]
    [NotifyPropertyChangedFor(nameof(HasRows))]
    public partial IReadOnlyList<LookupRow> Rows { get; set; } = [];

    [ObservableProperty]
    public partial bool IsLoading { get; set; } = true;

    public bool HasRows => Rows.Count > 0;

    /// <summary>
    /// A load error wins, then rows hide the text, then a blank search prompts for input, and
    /// anything else reports no match.
    /// </summary>
    public string? EmptyText => LoadError is not null ? LoadError
        : HasRows ? null
        : SearchText.Trim().Length == 0 ? "Type a name, generic name or barcode, or scan it."
        : $"No product matches “{SearchText.Trim()}”.";

    /// <summary>
    /// A scanned code goes through here too, so a scan filters the list exactly like typing.
    /// </summary>
    partial void OnSearchTextChanged(string value) => Apply();

    private void Apply()
    {
        var term = SearchText.Trim();
        if (term.Length == 0)
        {
            // An empty or all-blank search shows nothing rather than the whole catalog.
            Rows = [];
            Selected = null;
            return;
        }

        // For term "123", a product with barcode "123" or a pack level barcoded "123" sorts first.
        // Among the rest, names starting with "123" come before other matches, and ties fall back
        // to culture-aware name order.
        var matched = _products
            .Where(p => p.MatchesLookup(term))
            // A product scanned by its own barcode belongs at the top, and so does one
            // whose pack barcode was scanned.
            .OrderBy(p => string.Equals(p.Barcode, term, StringComparison.OrdinalIgnoreCase)
                          || (p.Packs?.Levels.Any(l => l.Barcode == term) == true) ? 0 : 1)
            .ThenBy(p => p.Name.StartsWith(term, StringComparison.CurrentCultureIgnoreCase) ? 0 : 1)
            .ThenBy(p => p.Name, StringComparer.CurrentCulture)
            .Take(MaxRows)
            .Select(ToRow)
            .ToList();

        Rows = matched;
        // Selects the top row, which is the exact barcode match when there is one, so Enter after
        // a scan adds that product.
        Selected = matched.FirstOrDefault();
    }

    private LookupRow ToRow(ProductListItem p)
    {
        var detail = new List<string>();
        if (ShowGenericAndRack)
        {
            if (p.GenericName is { } g) detail.Add(g);
            if (p.RackLocation is { } rack) detail.Add($"Rack {rack}");
        }
        detail.Add(p.CategoryName);
        if (p.Barcode is { } bc) detail.Add(bc);

        var stockLine = p.IsOutOfStock ? "Out of stock" : $"In stock: {p.StockText}";

        string price;
        string? cost = null;
        // For pack products, price and cost are both given per smallest pack, labelled with that
        // pack's name in lower case.
        if (p.Packs is { } packs)
        {
            var small = packs.Smallest.Name.ToLowerInvariant();
            price = $"Rs {Money.Format(packs.Smallest.Price)} a {small}";
            if (ShowCost && p.Cost is { } smallCost)
                cost = $"Cost Rs {ProductRules.FormatAmount(decimal.Round(smallCost, 2))} a {small}";
        }
        else
        {
            price = $"Rs {Money.Format(p.Price)}";
            if (ShowCost && p.Cost is { } c) cost = $"Cost Rs {Money.Format(c)}";
        }

        string? expiryLine = null;
        var expired = false;
        // An expiry line appears only when the product tracks expiry and the report gave it a
        // batch.
        if (p.TrackExpiry && _nextExpiry.TryGetValue(p.Id, out var e) && e.Batch is { } batch)
        {
            expired = e.State == ExpiryState.Expired;
            expiryLine = !expired
                ? $"Next expiry {batch.Expiry.ToString("dd/MM/yyyy", Display)} · "
                  + $"{ExpiryRules.DaysText(e.DaysLeft)}"
                : "Some stock expired";
        }

        return new LookupRow(p.Id, p.Name, string.Join(" · ", detail), stockLine,
            p.IsOutOfStock, p.IsLowStock, price, cost, expiryLine, expired);
    }

    /// <summary>Up and down move through the list. Nothing happens past either end.</summary>
    public void Move(int delta)
    {
        if (Rows.Count == 0) return;
        // With no selection, down starts at the first row and up at the last. Otherwise, from
        // index 4 of 5 rows, a delta of +1 gives 5, which is clamped back to 4.
        var index = Selected is null ? (delta > 0 ? 0 : Rows.Count - 1)
            : Rows.ToList().IndexOf(Selected) + delta;
        Selected = Rows[Math.Clamp(index, 0, Rows.Count - 1)];
        // Raised even when clamping leaves the selection where it was.
        SelectionMoved?.Invoke();
    }

    /// <summary>The selection moved with up or down, so the chosen row can be scrolled
    /// into view. Never raised from <see cref="Apply"/>.</summary>
    public event Action? SelectionMoved;

    #endregion

    #region Commands

    /// <summary>Nothing to add to, so nothing can be chosen.</summary>
    private bool CanChoose() => Selected is not null && CanAddToBill;

    [RelayCommand(CanExecute = nameof(CanChoose))]
    private void Choose()
    {
        // The dialog closes only when the bill callback returns true. Otherwise it stays open with
        // the same selection.
        if (Selected is { } row && _addToBill?.Invoke(row.Id) == true)
            _close();
    }

    /// <summary>
    /// Always available, whether or not there is a bill to add to.
    /// </summary>
    [RelayCommand]
    private void Close() => _close();

    #endregion
}
