/*
 * Drives the Expiry screen: ReloadAsync fetches an ExpiryReport through IExpiry and keeps all of
 * it, and Apply derives the visible rows and the three chips from that report, the chosen filter
 * and the search text. Apply runs after every reload and whenever Filter or SearchText changes, so
 * Rows never lags behind them. Properties computed from the report are not observable themselves,
 * so each is announced by hand after a reload or after Apply.
 */
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Inventory;

namespace Pos.Presentation.Inventory;

/// <summary>Which rows the Expiry screen shows.</summary>
public enum ExpiryFilter
{
    Expired,
    Soon,
    All
}

/// <summary>One of the filter chips, with a human label.</summary>
public sealed record ExpiryChip(ExpiryFilter Filter, string Label, int Count)
{
    public string Text => Label + " · " + Count.ToString("N0", CultureInfo.InvariantCulture);
}

/// <summary>
/// Shelf-life tracking. Load the batches, pick a filter, search; nothing else.
/// It keeps the whole report rather than a page of it, because each chip's
/// count has to be known before it is clicked.
/// </summary>
public sealed partial class ExpiryListViewModel : ObservableObject
{
    private static readonly CultureInfo Display = CultureInfo.InvariantCulture;

    private IExpiry _expiry;
    private ExpiryReport _report = ExpiryReport.Empty;
    /// <summary>
    /// Set only by ChooseFilter; once it is true, reloads stop picking the starting filter for the
    /// user.
    /// </summary>
    private bool _filterChosen;

    /// <summary>What to show with the chosen filter and search text applied.</summary>
    [ObservableProperty] private IReadOnlyList<ExpiryRowView> _rows = [];

    [ObservableProperty] private IReadOnlyList<ExpiryChip> _chips = [];

    [ObservableProperty] private ExpiryFilter _filter = ExpiryFilter.All;

    [ObservableProperty] private string _searchText = string.Empty;

    [ObservableProperty] private string? _loadError;

    public ExpiryListViewModel(IExpiry expiry) => _expiry = expiry;

    /// <summary>How many rows demand attention now: expired or running out. <c>0</c> hides the nav badge.</summary>
    public int AttentionCount => _report.ExpiredCount + _report.SoonCount;

    /// <summary>
    /// True when at least one row came from a dated delivery; rows without a batch do not count.
    /// </summary>
    public bool HasBatches => _report.Rows.Any(r => r.Batch is not null);

    public int WarnDays => _report.WarnDays;

    /// <summary>"1 expired · 1 within 30 days · estimated" under the title.</summary>
    public string CountText =>
        $"{_report.ExpiredCount.ToString("N0", Display)} expired · {_report.SoonCount.ToString("N0", Display)} within {ExpiryRules.WarnLabel(_report.WarnDays)} · estimated";

    /// <summary>
    /// A failed load shows its error rather than the empty message, even when there are no rows.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0 && LoadError is null;

    public string EmptyText
    {
        get
        {
            // Checked against the whole report, not the filtered Rows, so an empty store gets
            // setup advice instead of a filter message.
            if (_report.Rows.Count == 0)
            {
                return "No dated stock yet. Tick \"Track expiry\" on a product, then enter its expiry date in " +
                       "Receive goods.";
            }

            if (SearchText.Trim().Length > 0)
            {
                return "No batches match. Check the spelling or choose All.";
            }

            return Filter switch
            {
                ExpiryFilter.Expired => "Nothing has expired.",
                ExpiryFilter.Soon => "Nothing expires within " + ExpiryRules.WarnLabel(_report.WarnDays) + ".",
                _ => "No dated stock."
            };
        }
    }

    public string FooterText =>
        Rows.Count.ToString("N0", Display) + " " + (Rows.Count == 1 ? "row" : "rows") +
        " · soonest first · quantities are estimates: the oldest expiry is assumed sold first";

    [RelayCommand]
    private void ChooseFilter(ExpiryFilter filter)
    {
        _filterChosen = true;
        Filter = filter;
    }

    /// <summary>
    /// Loads the dated stock. The screen opens on a useful chip when there is
    /// one to act on, and stays on whatever the user picked across reloads.
    /// </summary>
    public async Task ReloadAsync()
    {
        // Cleared first so that an earlier failure does not stay on screen after a load that
        // succeeds.
        LoadError = null;
        try
        {
            _report = await _expiry.LoadAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // On failure _report keeps its previous value, Empty or the last good load, so the
            // screen goes on showing those rows beside the error.
            LoadError = "Expiry dates couldn't be loaded. Check the connection to the store database.";
        }

        if (!_filterChosen)
        {
            // For example, 0 expired and 2 expiring soon opens on Soon; 0 and 0 falls back to All.
            Filter = _report.ExpiredCount > 0
                ? ExpiryFilter.Expired
                : _report.SoonCount > 0 ? ExpiryFilter.Soon : ExpiryFilter.All;
        }

        // These read _report directly, so bindings only refresh if told.
        OnPropertyChanged(nameof(AttentionCount));
        OnPropertyChanged(nameof(HasBatches));
        OnPropertyChanged(nameof(WarnDays));
        OnPropertyChanged(nameof(CountText));
        // Needed even when Filter was just set: assigning the same value raises no change, so
        // OnFilterChanged would not run and the new report would never reach Rows.
        Apply();
    }

    partial void OnFilterChanged(ExpiryFilter value) => Apply();

    partial void OnSearchTextChanged(string value) => Apply();

    private void Apply()
    {
        // Chip counts come from the report, so they ignore the search text and stay visible for
        // the filters not chosen.
        Chips =
        [
            new ExpiryChip(ExpiryFilter.Expired, "Expired", _report.ExpiredCount),
            new ExpiryChip(ExpiryFilter.Soon, "Expiring soon", _report.SoonCount),
            new ExpiryChip(ExpiryFilter.All, "All", _report.Rows.Count)
        ];

        IEnumerable<ExpiryRow> shown = Filter switch
        {
            ExpiryFilter.Expired => _report.Rows.Where(r => r.State == ExpiryState.Expired),
            ExpiryFilter.Soon => _report.Rows.Where(r => r.State == ExpiryState.Soon),
            _ => _report.Rows
        };

        // Name and supplier match by culture-aware substring, the barcode only as a whole
        // case-insensitive value, and batch and receipt numbers by ordinal substring; rows without
        // a batch can match only on name or barcode.
        var term = SearchText.Trim();
        if (term.Length > 0)
        {
            shown = shown.Where(r =>
                r.Product.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                (r.Product.Barcode?.Equals(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (r.Batch?.BatchNo?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (r.Batch?.SupplierName.Contains(term, StringComparison.CurrentCultureIgnoreCase) ?? false) ||
                (r.Batch?.ReceiptNo.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // ToList runs the deferred filters once, now, against the current report, and the fresh
        // list makes the Rows change notification fire.
        Rows = shown.Select(r => new ExpiryRowView(r)).ToList();
        // These depend on Rows, so they are raised only after it has been replaced.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyText));
        OnPropertyChanged(nameof(FooterText));
    }
}
