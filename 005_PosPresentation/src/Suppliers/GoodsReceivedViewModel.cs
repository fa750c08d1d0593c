/*
 * Lists supplier goods receipts and derives the figures shown around them. ReloadAsync pulls every
 * receipt into the in-memory cache once. Apply then rebuilds the draft chip, the visible rows, the
 * bought total and the selection from that cache whenever the search, the filter or the period
 * changes, and it raises change notices for the computed texts. A period change also calls
 * LoadPaidAsync, the only other store query, which runs after Apply so the rows are already in
 * place. ReceiptRow and ReceiptFilterChip turn list items and counts into display text.
 */
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Billing;
using Pos.Core.Sales;
using Pos.Core.Suppliers;
namespace Pos.Presentation.Suppliers;

/// <summary>A chip above the table. Drafts stand out because they are the only receipts that
/// can still be edited, taken apart, or posted, so they must not sit in the All list unmarked.</summary>
public sealed record ReceiptFilterChip(ReceiptFilter Filter, string Label, int Count)
{
    /// <summary>
    /// The count is grouped with invariant culture, so 1234 drafts reads "Drafts · 1,234".
    /// </summary>
    public string Text => $"{Label} · {Count.ToString("N0", CultureInfo.InvariantCulture)}";
}

/// <summary>A receipt row. Kept apart from <see cref="ReceiptListItem"/> so the date string is
/// computed once, not again on every frame the table re-renders on.</summary>
public sealed record ReceiptRow(ReceiptListItem Item, string When)
{
    public long Id => Item.Id;

    /// <summary>
    /// A null receipt number shows as "Draft" instead of an empty cell.
    /// </summary>
    public string Number => Item.ReceiptNo ?? "Draft";
    public ReceiptStatus Status => Item.Status;
    public string Supplier => Item.SupplierName;
    public string Invoice => Item.InvoiceNo ?? "—";
    /// <summary>
    /// With 3 items and 1200 pieces, this reads "3 · +1,200".
    /// </summary>
    public string ItemsText => $"{Item.Items.ToString("N0", CultureInfo.InvariantCulture)} · +{Item.Pieces.ToString("N0", CultureInfo.InvariantCulture)}";
    public string Total => Money.Format(Item.Total);
    public string By => Item.By;
    /// <summary>
    /// Every status other than Draft or Reversed, Posted included, reads "Received".
    /// </summary>
    public string StatusText => Item.Status switch
    {
        ReceiptStatus.Draft => "Draft",
        ReceiptStatus.Reversed => "Reversed",
        _ => "Received",
    };
}

/// <summary>
/// "Goods received" off the ribbon. One screen for both jobs that used to be separate:
/// reading what has been received and correcting it. Search and filters live here
/// rather than hiding out of sight on the counter.
/// </summary>
public sealed partial class GoodsReceivedViewModel : ObservableObject
{
    /// <summary>
    /// A fixed culture keeps counts and dates formatted the same whatever the machine's regional
    /// settings are.
    /// </summary>
    private static readonly CultureInfo Display = CultureInfo.GetCultureInfo("en-US");

    private readonly IGoodsReceipts receipts;
    private readonly ISupplierAccounts? _accounts;
    private int _paidQuery;

    public GoodsReceivedViewModel(IGoodsReceipts receipts,
                                  ISupplierAccounts? accounts = null,
                                  Func<DateOnly>? today = null)
    {
        this.receipts = receipts;
        _accounts = accounts;
        // The clock can be injected; by default it reads the local date. The period starts at All.
        Period = new(today ?? (static () => DateOnly.FromDateTime(DateTime.Now)),
                     SalesRange.All, true);
        // Every period change runs Apply first and then reloads the paid figure.
        Period.Changed += OnPeriodChangedAsync;
    }

    /// <summary>
    /// Holds the receipts from the last successful load. A failed load leaves the previous list
    /// here untouched.
    /// </summary>
    IReadOnlyList<ReceiptListItem> _all = [];

    /// <summary>The day slider, month/year pickers and send or take: one source of truth
    /// where this screen and sales used to carry two copies of it.</summary>
    public Sales.PeriodFilter Period { get; }

    /// <summary>True when this install carries the paid column. Supplier accounts are a paid
    /// module; on the free build the line is simply absent rather than showing a number that
    /// would imply a ledger that is not there. Exposed so the page can drop the column itself
    /// and match the card's width to its two lines, rather than reserving a third it never uses.</summary>
    public bool HasPaid => _accounts is not null;

    /// <summary>Re-derive every number that reads the period. Receipts are already in
    /// memory, so this is immediate; the paid figure is the one store query this screen has.</summary>
    async Task OnPeriodChangedAsync()
    {
        // Passing the selected id keeps that receipt selected, provided it is still visible in the
        // new period.
        Apply(SelectedRow?.Id);
        await LoadPaidAsync();
    }

    /// <summary>Paid lands after the receipts on purpose. It is one more statement and one
    /// that paid supplier accounts only; holding the receipt list behind it would stall the
    /// whole page for a number that may never arrive on this install.</summary>
    async Task LoadPaidAsync()
    {
        // Without supplier accounts nothing is queried, and PaidText keeps its current value.
        if (_accounts is null) return;
        // Only the latest query may write its result; an older one that finishes later is dropped.
        var query = ++_paidQuery;
        try
        {
            var (from, to) = Period.Days;
            var pay = await _accounts.PaidAsync(from, to);
            if (query != _paidQuery) return;
            PaidText = Money.Format(pay);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (query != _paidQuery) return;
            // A failed query shows a dash rather than a stale amount or a misleading zero.
            PaidText = "—";
        }
    }

    /// <summary>What the counts, the empty state and the footer all read: the rows in the
    /// period, nothing else.</summary>
    IEnumerable<ReceiptListItem> InPeriod
    {
        get
        {
            // All skips the date conversion and returns the cache as it is.
            if (Period.Range == SalesRange.All) return _all;
            var (first, last) = Period.Days;
            // Stored times are UTC, so each one is moved to local time before its date is taken.
            // At UTC+2, a receipt at 23:30 UTC counts on the next day. Both bounds are inclusive.
            return _all.Where(r =>
                DateOnly.FromDateTime(DateTime.SpecifyKind(r.AtUtc, DateTimeKind.Utc).ToLocalTime())
                    is var day && day >= first && day <= last);
        }
    }

    /// <summary>How many receipts there are in all, whatever the period.</summary>
    public int Count => _all.Count;

    /// <summary>"19 receipts", or "19 receipts this month" when the slider has narrowed:
    /// the count is only true for the period it was measured over.</summary>
    public string CountText
    {
        get
        {
            // Enumerates the whole cache again on every read.
            var n = InPeriod.Count();
            var words = n.ToString("N0", Display) + " " + (n == 1 ? "receipt" : "receipts");
            return Period.Range == SalesRange.All ? words : $"{Period.Name} · {words}";
        }
    }

    /// <summary>True only when the store genuinely has nothing to show. A failure
    /// must read as a failure, not as an empty store.</summary>
    public bool IsEmpty => Rows.Count == 0 && LoadError is null;

    /// <summary>
    /// The checks run in order: an empty store first, then Drafts with no search, then a search or
    /// the All range, and finally the wording for a narrowed period.
    /// </summary>
    public string EmptyText => _all.Count == 0
        ? "No goods received yet. Use Receive goods when a delivery arrives."
        : Filter == ReceiptFilter.Drafts && SearchText.Trim().Length == 0
            ? "No drafts."
            : SearchText.Trim().Length > 0 || Period.Range == SalesRange.All
                ? "No receipts match. Check the spelling or choose All."
                : $"No receipts {Period.Words}.";

    public string FooterText
    {
        get
        {
            // Counts the shown rows, so it can differ from CountText when a search or the drafts
            // filter narrows them.
            var shown = Rows.Count.ToString("N0", Display);
            // Search wording takes precedence over the drafts wording.
            if (SearchText.Trim().Length > 0)
                return $"{shown} {(Rows.Count == 1 ? "receipt matches" : "receipts match")} \"{SearchText.Trim()}\" · newest first";
            if (Filter == ReceiptFilter.Drafts)
                return $"{shown} {(Rows.Count == 1 ? "draft" : "drafts")} · newest first";
            return Period.Range == SalesRange.All
                ? $"Showing all {shown} {(Rows.Count == 1 ? "receipt" : "receipts")} · newest first"
                : $"Showing {shown} {(Rows.Count == 1 ? "receipt" : "receipts")} {Period.Words} · newest first";
        }
    }

    [ObservableProperty] string _boughtText = "0";
    [ObservableProperty] string _paidText = "0";
    [ObservableProperty] IReadOnlyList<ReceiptRow> _rows = [];
    [ObservableProperty] ReceiptRow? _selectedRow;
    [ObservableProperty] string _searchText = string.Empty;
    [ObservableProperty] ReceiptFilter _filter = ReceiptFilter.All;
    [ObservableProperty] IReadOnlyList<ReceiptFilterChip> _chips = [];
    [ObservableProperty] string? _loadError;

    /// <summary>
    /// Changing the search or the filter rebuilds the rows and keeps the current selection where it
    /// can.
    /// </summary>
    partial void OnSearchTextChanged(string value) => Apply(SelectedRow?.Id);

    partial void OnFilterChanged(ReceiptFilter value) => Apply(SelectedRow?.Id);

    public async Task ReloadAsync(long? select = null)
    {
        // Cleared before loading, so a retry that succeeds removes the old error message.
        LoadError = null;
        try
        {
            _all = await receipts.ListAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The cache is left as it was, so rows from the previous load stay on screen under the
            // error.
            LoadError = "Goods received couldn't be loaded. Check the connection to the store database.";
        }

        // Count is not a generated property, so its change has to be raised by hand.
        OnPropertyChanged(nameof(Count));
        // An explicit id takes precedence over the current selection.
        Apply(select ?? SelectedRow?.Id);
        await LoadPaidAsync();
    }

    [RelayCommand]
    void ChooseFilter(ReceiptFilter filter) => Filter = filter == Filter ? ReceiptFilter.All : filter;

    /// <summary>Clears the chip filter before searching. A search box that returns fewer rows than exist,
    /// because a chip is still in force, reads as broken data: the number and supplier being
    /// typed are both on screen, so there is nothing to explain the disagreement with.</summary>
    public void Search(string text)
    {
        // Each assignment can trigger Apply on its own, once for the filter and once for the
        // search.
        Filter = ReceiptFilter.All;
        SearchText = text.Trim();
    }

    void Apply(long? keep)
    {
        // Drafts are counted across the whole cache, whatever the period.
        var drafts = _all.Count(r => r.Status == ReceiptStatus.Draft);
        Chips = drafts == 0 ? [] : [new ReceiptFilterChip(ReceiptFilter.Drafts, "Drafts", drafts)];
        // Setting Filter here fires OnFilterChanged, which re-enters Apply with the filter now on
        // All. The outer call then carries on with the same state.
        if (drafts == 0 && Filter == ReceiptFilter.Drafts) Filter = ReceiptFilter.All;

        // The drafts view ignores the period, so drafts of any date are listed.
        IEnumerable<ReceiptListItem> rows = Filter == ReceiptFilter.Drafts
            ? _all.Where(r => r.Status == ReceiptStatus.Draft)
            : InPeriod;
        // Only posted receipts in the period are summed, so drafts and reversed receipts add
        // nothing. The total follows the period even while the drafts view is shown.
        BoughtText = Money.Format(InPeriod.Where(r => r.Status == ReceiptStatus.Posted).Sum(r => r.Total));

        // Matching in memory is exact whatever the store's collation, so here is where
        // the filter belongs.
        // Strip the "#" the column header carries: people type the number either way, and
        // "#100197" typed with it should not come up empty.
        var term = SearchText.Trim().TrimStart('#');
        // Receipt and invoice numbers match ordinally, while supplier names match with
        // culture-aware rules. A null number never matches.
        if (term.Length > 0)
            rows = rows.Where(r => (r.ReceiptNo?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                                || r.SupplierName.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                                || (r.InvoiceNo?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false));

        Rows = rows.Select(r => new ReceiptRow(r, When(r.AtUtc))).ToList();
        // If the kept id is not among the new rows, the selection becomes null.
        SelectedRow = Rows.FirstOrDefault(r => r.Id == keep);
        // These computed properties have no generated change notices, so each one is raised here
        // after the rows change.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyText));
        OnPropertyChanged(nameof(FooterText));
        OnPropertyChanged(nameof(CountText));
    }

    /// <summary>
    /// Converts to local time before formatting. At UTC+1, a receipt stored at 14:05 UTC shows its
    /// time as 3:05 PM.
    /// </summary>
    static string When(DateTime utc)
        => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("d MMM yyyy · h:mm tt", Display);
}
