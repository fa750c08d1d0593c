/*
 * Finds past bills for a return. A search, a load or a scan queries ISalesHistory and turns each
 * summary into a display row. The first row is selected so that Enter can open it. Choosing a row,
 * or an exact scan match, hands the bill id to the closed callback. Cancel passes null instead.
 * The search text, the last term searched, the results and the selection together decide whether
 * Enter searches again or opens the highlighted bill.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Abstractions;
using Pos.Core.Billing;
using Pos.Core.Sales;
using Pos.Presentation.Shell;

namespace Pos.Presentation.Billing;

/// <summary>The screen that finds a bill already printed, in order to return it.</summary>
/// <remarks>
/// It is a form over <see cref="ISalesHistory"/>: the cashier types or scans a
/// bill number and opens the bill that matches.
/// </remarks>
public sealed partial class FindBillViewModel : ObservableObject
{
    /// <summary>
    /// The hints shown in the shortcut bar while this screen is up.
    /// </summary>
    public static readonly IReadOnlyList<ShortcutHint> Keys =
    [
        new(["Enter"], "Find bill"),
        new(["↑", "↓"], "Move"),
        new(["Esc"], "Cancel"),
    ];

    /// <summary>
    /// Dates are always written in English — <c>Mon 25 Apr, 4:42 PM</c> — rather
    /// than following the machine's culture.
    /// </summary>
    private static readonly CultureInfo Display = CultureInfo.GetCultureInfo("en-US");

    /// <summary>The most bills the list shows at once.</summary>
    private const int ResultLimit = 50;

    private readonly ISalesHistory _history;
    private readonly IClock _clock;
    /// <summary>
    /// Called once the screen is done, with the chosen bill's id or with null on cancel.
    /// </summary>
    private readonly Action<long?> _closed;

    public FindBillViewModel(ISalesHistory history, IClock clock, Action<long?> closed)
    {
        _history = history;
        _clock = clock;
        _closed = closed;
    }

    /// <summary>What the cashier is searching for — a bill number, or part of one.</summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Holds at most ResultLimit rows, in the order the history returns them.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<FoundBill> _results = [];

    /// <summary>
    /// ChooseCommand can run only while a row is selected, so its enabled state is refreshed each
    /// time the selection changes.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ChooseCommand))]
    private FoundBill? _selected;

    /// <summary>What the results list is showing — "Today's bills" or the search that produced them.</summary>
    [ObservableProperty]
    private string _resultsTitle = "Today's bills";

    /// <summary>
    /// Why the list is empty, in the cashier's own words. Blank while it has
    /// something to show.
    /// </summary>
    [ObservableProperty]
    private string? _message;

    /// <summary>The search the <see cref="Results"/> came from.</summary>
    /// <remarks>
    /// Tracked so Enter on a search that has already run opens the bill
    /// instead of searching again.
    /// </remarks>
    private string? _lastTerm;

    /// <summary>Fills the list for the current search — today's bills while it is empty.</summary>
    public Task LoadAsync() => SearchAsync();

    /// <summary>Runs the search the cashier has typed.</summary>
    /// <remarks>
    /// If this exact text has already been looked up and a bill is selected,
    /// Enter opens it; otherwise it searches.
    /// </remarks>
    public async Task EnterAsync()
    {
        // Trimmed text equal to the last searched term means the list already reflects it. For
        // example, after "2041" has been searched, a second Enter opens the highlighted bill
        // instead of querying again.
        if (SearchText.Trim() == _lastTerm && ChooseCommand.CanExecute(null))
            ChooseCommand.Execute(null);
        else
            await SearchAsync();
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // The old message is cleared first so an earlier error does not stay on screen above new
        // results.
        Message = null;
        try
        {
            string term = SearchText.Trim();
            // The term is recorded before the query so that EnterAsync can tell this text has
            // already been looked up.
            _lastTerm = term;
            // A blank search is passed on as null and lists today's bills; a term searches every day.
            var summaries = await _history.ListAsync(
                SalesRange.Today, null, term.Length > 0 ? term : null);

            // Only the first ResultLimit summaries become rows. A bill with nothing refunded gets
            // a null returned text, which makes HasReturns false.
            Results =
            [
                .. summaries.Take(ResultLimit).Select(s => new FoundBill(
                    s.Id, "#" + s.BillNo, When(s.AtUtc), Money.Format(s.Total),
                    s.Refunded > 0 ? "Returned · Rs " + Money.Format(s.Refunded) : null)),
            ];

            ResultsTitle = term.Length > 0 ? $"Bills matching “{term}”" : "Today's bills";
            // The first row is highlighted so that Enter or Choose can act without an arrow press.
            Selected = Results.Count > 0 ? Results[0] : null;
            // An empty list explains itself. With no term the message says there are no bills
            // today; with a term it names the number that wasn't found.
            Message = Results.Count == 0
                ? term.Length > 0
                    ? $"No bill number contains “{term}”. Check the number on the receipt."
                    : "No bills today yet."
                : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure other than running out of memory ends up here. The list is emptied and
            // the message replaces the exception.
            Results = [];
            Message = "Bills couldn't be loaded. Check the connection to the store database.";
        }
    }

    /// <summary>A bill number the barcode scanner captured while the screen is up.</summary>
    /// <remarks>
    /// The scan goes straight into the search box and is searched for; a bill
    /// whose number matches it exactly is opened. Anything else is left in the
    /// box for the cashier to change.
    /// </remarks>
    public async Task OpenScannedAsync(string code)
    {
        // Scanner input is trimmed before it is used as the search text.
        SearchText = code.Trim();

        // A pasted receipt line can arrive as 26204114106097, which is 26-2041141-06097
        // with its separator stripped. Search keeps the raw digits so a partial
        // number still matches; only a complete receipt is re-punctuated, which is
        // what lets the exact-match path below open the bill.
        if (!BillNumbers.IsBillNumber(SearchText) && BillNumbers.WithHyphen(SearchText) is { } punctuated)
            SearchText = punctuated;

        // The scan is always searched, even when nothing will match exactly, so the cashier sees
        // the nearest results.
        await SearchAsync();

        // A row is opened only when its "#"-prefixed text equals the scanned number exactly. A
        // partial match stays on screen.
        FoundBill? match = Results.FirstOrDefault(r => r.BillText == "#" + SearchText);
        if (match is not null)
        {
            // The match is highlighted as well as passed to Choose, so the list shows the bill
            // being opened.
            Selected = match;
            Choose(match);
        }
    }

    /// <summary>
    /// A row passed in takes priority. Otherwise the highlighted row is used.
    /// </summary>
    private bool CanChoose(FoundBill? bill) => (bill ?? Selected) is not null;

    /// <summary>Opens the selected bill on the billing page, ready to return.</summary>
    /// <remarks>
    /// <paramref name="bill"/> is the row under the pointer. The keyboard passes
    /// <c>null</c> and means the highlighted row.
    /// </remarks>
    [RelayCommand(CanExecute = nameof(CanChoose))]
    private void Choose(FoundBill? bill)
    {
        if ((bill ?? Selected) is { } chosen)
            _closed(chosen.Id);
    }

    /// <summary>
    /// Passing null tells the owner that no bill was chosen.
    /// </summary>
    [RelayCommand]
    private void Cancel() => _closed(null);

    /// <summary>Moves the highlight, for the arrow keys.</summary>
    /// <remarks>
    /// Done here rather than through the list box so the search box can keep
    /// focus while the arrows move the selection.
    /// </remarks>
    public void MoveSelection(int by)
    {
        // With nothing listed there is nothing to move to.
        if (Results.Count == 0)
            return;

        // Having no selection starts at the first row. Otherwise the new index is clamped: with
        // three rows and the last one selected, moving by +1 stays on the last row.
        int index = Selected is null
            ? 0
            : Math.Clamp(Results.ToList().IndexOf(Selected) + by, 0, Results.Count - 1);
        Selected = Results[index];
    }

    /// <summary>
    /// Today or yesterday says so; anything older gives the date. Compared in
    /// the clock's own offset.
    /// </summary>
    private string When(DateTime atUtc)
    {
        // The sale time is converted into the clock's offset before days are compared. For
        // example, a sale at 23:30 UTC on a clock at +05:30 falls at 05:00 on the next local day.
        DateTimeOffset now = _clock.Now;
        // Marking the value as UTC makes the DateTimeOffset carry a zero offset before it is
        // shifted.
        DateTimeOffset sale = new DateTimeOffset(
            DateTime.SpecifyKind(atUtc, DateTimeKind.Utc)).ToOffset(now.Offset);

        // The day is taken from the local clock time, not from the UTC value.
        DateOnly saleDay = DateOnly.FromDateTime(sale.DateTime);
        DateOnly today = DateOnly.FromDateTime(now.DateTime);
        string time = sale.ToString("h:mm tt", Display);

        if (saleDay == today)
            return "Today, " + time;
        if (saleDay == today.AddDays(-1))
            return "Yesterday, " + time;
        // Older bills show no year, so a bill from a past year reads like one from the current
        // year.
        return sale.ToString("ddd d MMM", Display) + ", " + time;
    }
}

/// <summary>
/// One bill in the find list: its number, when it was sold, its total and,
/// if any of it came back, how much was returned.
/// </summary>
public sealed record FoundBill(long Id, string BillText, string When, string TotalText, string? ReturnedText)
{
    /// <summary>Whether any of this bill has already been returned.</summary>
    public bool HasReturns => ReturnedText is not null;
}
