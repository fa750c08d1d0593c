/*
 * Drives the sales-history page. ReloadAsync reads the period's bills and totals from the history
 * store, turns them into display rows and text, and then raises the computed text properties by
 * hand. Period changes, search typing, activation and a finished refund all lead into ReloadAsync.
 * Opening a bill builds a SaleDetailsViewModel, and that panel's return callback opens a
 * ReturnItemsViewModel. When the return form closes, it either reloads the page and reopens the
 * bill with a result message, or raises ExchangeRequested. Details and ReturnDialog are the shared
 * state that decides which footer keys show and whether scans are ignored.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Abstractions;
using Pos.Core.Billing;
using Pos.Core.Licensing;
using Pos.Core.Sales;
using Pos.Core.Suppliers;
using Pos.Presentation.Shell;

namespace Pos.Presentation.Sales;

/// <summary>
/// Sales history. A period filters the bill list and drives three totals under it. Typing a bill
/// number turns the list into a search. Under that are the selected bill's details and every refund
/// against it. A return or exchange can be started from the bill's panel when the licence allows
/// writes. The page reloads when you come back to it, and after a return.
/// </summary>
public sealed partial class SalesViewModel : ObservableObject, IModule, IScanTarget, IDialogHost
{
    /// <summary>Number and date formatting for the page's text.</summary>
    private static readonly System.Globalization.CultureInfo Display =
        System.Globalization.CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// The clock that decides which day is today.
    /// </summary>
    private readonly IClock _clock;
    /// <summary>
    /// The store that every read goes through: period lists, searches, totals and single bills.
    /// </summary>
    private readonly ISalesHistory _history;

    /// <summary>
    /// Where returns are taken. When it is null the return option doesn't appear, and the page
    /// still shows what was sold.
    /// </summary>
    private readonly IReturns? _returns;

    /// <summary>
    /// Whether this till may take returns. When it can't write, the record stays visible but the
    /// return button is gone.
    /// </summary>
    private readonly ILicenceGate _licence;

    /// <summary>
    /// The shortcuts shown while a bill's detail panel is open.
    /// </summary>
    public static readonly IReadOnlyList<ShortcutHint> DetailKeys =
    [
        new ShortcutHint(["Ctrl", "P"], "Reprint receipt"),
        new ShortcutHint(["Esc"], "Close"),
    ];

    /// <summary>
    /// The shortcuts shown while the list is in view.
    /// </summary>
    public static readonly IReadOnlyList<ShortcutHint> ListKeys =
    [
        new ShortcutHint(["F2"], "Search bill number"),
        new ShortcutHint(["↑", "↓"], "Move"),
        new ShortcutHint(["Enter"], "View details"),
    ];

    /// <summary>
    /// Bill count for the whole period from the last reload that got its totals. It is kept apart
    /// from Rows so a search never changes the caption's count. CountText reads it but is only
    /// re-raised at the end of ReloadAsync. A failed reload leaves it unchanged.
    /// </summary>
    private int _rangeCount;

    /// <summary>
    /// Counts reload starts, so only the most recently started reload applies its results.
    /// </summary>
    private int _reloadGeneration;

    /// <summary>
    /// Changing the selection re-evaluates CanView, so the Open command is enabled only when there
    /// is a row to open. ReloadAsync restores the selection by id, or clears it to null when that
    /// bill is no longer listed.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ViewDetailsCommand))]
    private SaleRow? _selectedRow;

    /// <summary>
    /// Set by any failed read. Only the start of ReloadAsync clears it, so an error from opening a
    /// bill or from a scan stays until the next reload.
    /// </summary>
    [ObservableProperty]
    private string? _loadError;

    /// <summary>
    /// The open bill panel, or null. While it is set, ViewDetailsAsync won't open a second panel
    /// and scans are ignored. The panel's Closed event sets it back to null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Shortcuts), nameof(IsDetailsOpen), nameof(HasOpenDialog))]
    private SaleDetailsViewModel? _details;

    /// <summary>
    /// The open return form, or null. While it is set, OpenReturnAsync refuses to open another one
    /// and Shortcuts shows the form's keys.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Shortcuts), nameof(IsReturnOpen), nameof(HasOpenDialog))]
    private ReturnItemsViewModel? _returnDialog;

    /// <summary>
    /// Every change reloads through OnSearchTextChanged. The scan handler also writes it.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// The rows in view: the period's bills, or the search results while IsSearching is true.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<SaleRow> _rows = [];

    /// <summary>
    /// Received amounts by payment method, plus an optional cash refunds line, rebuilt on each
    /// reload.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<ModeTotal> _modeTotals = [];

    /// <summary>
    /// The three figures read "0" until the first reload fills them with Money.Format output.
    /// </summary>
    [ObservableProperty]
    private string _salesText = "0";

    [ObservableProperty]
    private string _returnedText = "0";

    [ObservableProperty]
    private string _netText = "0";

    /// <summary>
    /// Only history and clock are required. Without a returns reader the page is read-only,
    /// whatever the licence gate allows. A missing gate falls back to OpenLicenceGate.Instance.
    /// </summary>
    public SalesViewModel(ISalesHistory history, IClock clock, IReturns? returns = null, ILicenceGate? licence = null)
    {
        _history = history;
        _clock = clock;
        _returns = returns;
        _licence = licence ?? OpenLicenceGate.Instance;
        // The filter gets a delegate rather than a fixed date, so it reads today from the injected
        // clock each time it needs it. It starts on SalesRange.Today.
        Period = new PeriodFilter(() => Today, SalesRange.Today, false);
        // Every period change reloads both the list and the totals.
        Period.Changed += ReloadAsync;
        Period.PropertyChanged += (_, e) =>
        {
            // The date panel's open state lives in the filter, so its change is relayed here as
            // HasOpenDialog, which this class computes.
            if (e.PropertyName == nameof(PeriodFilter.IsDatePickerOpen))
            {
                OnPropertyChanged(nameof(HasOpenDialog));
            }
        };
    }

    /// <summary>
    /// A return closed into an exchange, carrying the customer's credit.
    /// </summary>
    public event Action<ExchangeCredit>? ExchangeRequested;

    public ModuleId Id => ModuleId.Sales;

    public string Title => "Sales";

    /// <summary>
    /// The period filter.
    /// </summary>
    public PeriodFilter Period { get; }

    /// <summary>
    /// The period's range.
    /// </summary>
    public SalesRange Range => Period.Range;

    /// <summary>
    /// The keys the footer shows this moment: the return form's once that is open, the panel's
    /// while a bill is open, otherwise the list's.
    /// </summary>
    public IReadOnlyList<ShortcutHint> Shortcuts =>
        ReturnDialog is not null ? ReturnItemsViewModel.Keys :
        Details is not null ? DetailKeys : ListKeys;

    /// <summary>
    /// The date, in the same clock as everything else on the till.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(_clock.Now.DateTime);

    /// <summary>
    /// Whether there is anything to show at all — returned false while an error owns the screen,
    /// so the box doesn't read "Nothing found" on top of the error message.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0 && LoadError is null;

    /// <summary>
    /// The empty-box line, matching the search when one is typed, otherwise naming the period.
    /// </summary>
    public string EmptyText => IsSearching
        ? $"No bill number contains “{SalesRanges.BillTerm(SearchText)}”."
        : "No bills " + Period.Words + ".";

    /// <summary>
    /// Whether the box holds a search rather than a period's bills — typing a bill number or
    /// a return number. The footer and empty line both read this.
    /// </summary>
    private bool IsSearching =>
        SalesRanges.BillTerm(SearchText).Length > 0 || SalesRanges.ReturnTerm(SearchText) is not null;

    /// <summary>
    /// The figures' caption — the period, and how many bills it holds.
    /// </summary>
    public string CountText => Period.Name + " · " + Bills(_rangeCount);

    /// <summary>
    /// What the footer says the box holds — the period's bills, or the search's matches.
    /// </summary>
    public string FooterText => IsSearching
        ? $"Showing {Bills(Rows.Count)} matching “{SalesRanges.BillTerm(SearchText)}” · all dates · newest first"
        : $"Showing {Bills(Rows.Count)} {Period.Words} · newest first";

    /// <summary>
    /// A count of bills with its word, so one bill never reads "1 bills".
    /// </summary>
    /// <param name="n">How many bills.</param>
    /// <returns>"1 bill" or "n bills".</returns>
    private static string Bills(int n) => n == 1 ? "1 bill" : n.ToString("N0", Display) + " bills";

    /// <summary>
    /// Whether a bill is open in the detail panel.
    /// </summary>
    public bool IsDetailsOpen => Details is not null;

    /// <summary>
    /// Whether any dialog is open over the page — the bill panel, the return form, or the period's
    /// own date panel.
    /// </summary>
    public bool HasOpenDialog => IsDetailsOpen || Period.IsDatePickerOpen || IsReturnOpen;

    /// <summary>
    /// Whether a return is being taken on this bill.
    /// </summary>
    public bool IsReturnOpen => ReturnDialog is not null;

    /// <summary>
    /// Returning to the page always reads fresh data instead of showing the previous load.
    /// </summary>
    public async Task ActivateAsync() => await ReloadAsync();

    /// <summary>
    /// Loads the selected period's bills and totals, and — when the search holds anything — the
    /// bills matching it.
    /// </summary>
    public async Task ReloadAsync()
    {
        // Clearing the error first means a successful reload also removes an error left by a
        // failed bill open or scan.
        var generation = ++_reloadGeneration;
        LoadError = null;
        try
        {
            // The selected bill stays selected when it is still in the reloaded list.
            var keep = SelectedRow?.Id;
            // This read passes no search term, so it holds every bill in the period's range and
            // bounds.
            var inRange = await _history.ListAsync(
                Period.Range, Period.From, to: Period.To);
            var totals = await _history.TotalsAsync(Period.Range, Period.From, Period.To);
            if (generation != _reloadGeneration)
            {
                return;
            }

            // Counted from the whole period, not the search box.
            _rangeCount = totals.Bills;
            // All three figures come from the store's totals, not from summing Rows. They
            // therefore describe the whole period even while a search narrows the list.
            SalesText = Money.Format(totals.Sales);
            ReturnedText = Money.Format(totals.Returned);
            NetText = Money.Format(totals.Net);
            // One row a mode — Cash always, everything else only when it took money this period —
            // then cash refunds on their own line.
            var modes = new List<ModeTotal>();
            // Rows follow the order of BillingRules.SaleMethods. For example, a period where only
            // cash and one other method took money yields two rows. A period with no sales still
            // shows a Cash row at zero.
            modes.AddRange(BillingRules.SaleMethods
                .Where(m => m == PaymentMethod.Cash || totals.Received(m) > 0)
                .Select(m => new ModeTotal(PaymentModes.Name(m), Money.Format(totals.Received(m)))));
            // The refunds line is appended last, prefixed with a minus sign, and only when cash
            // was actually paid out.
            modes.AddRange(totals.CashRefunded > 0
                ? [new ModeTotal("Cash refunds", "− " + Money.Format(totals.CashRefunded))]
                : []);
            ModeTotals = modes;

            // The period's bills need no second read; a search goes back to the store.
            var summaries = IsSearching
                ? await _history.ListAsync(Period.Range, Period.From, SearchText, to: Period.To)
                : inRange;
            if (generation != _reloadGeneration)
            {
                return;
            }
            // If the previously selected id is not among the new rows, FirstOrDefault returns null
            // and the selection clears. A reload with nothing selected stays unselected.
            Rows = summaries.Select(ToRow).ToList();
            SelectedRow = Rows.FirstOrDefault(r => r.Id == keep);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // On failure the list empties, but the figures and mode rows keep whatever values they
            // last received.
            if (generation != _reloadGeneration)
            {
                return;
            }

            Rows = [];
            LoadError = "Sales couldn't be loaded. Check the connection to the store database.";
        }

        // These properties are computed from Rows, SearchText, LoadError, the period and
        // _rangeCount, none of which notify them. They are raised here, after the new state is in
        // place, on both success and failure.
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(FooterText));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyText));
    }

    /// <summary>
    /// Reloads as the box's text changes.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = ReloadAsync();

    /// <summary>
    /// Maps one persisted summary to a display row, with en-US number formatting.
    /// </summary>
    /// <param name="s">The summary from the store.</param>
    /// <returns>The display row.</returns>
    private SaleRow ToRow(SaleSummary s) => new(
        Id: s.Id,
        BillText: "#" + s.BillNo,
        When: WhenText(s.AtUtc),
        ItemsText: s.Items.ToString("0.###", Display),
        TotalText: Money.Format(s.Total),
        ReturnedText: s.Refunded > 0 ? "Returned · Rs " + Money.Format(s.Refunded) : null,
        PaymentMode: s.PaymentMode);

    /// <summary>
    /// The Open button's CanExecute — the given row, or else the selected one.
    /// </summary>
    private bool CanView(SaleRow? row) => (row ?? SelectedRow) is not null;

    /// <summary>
    /// Opens the given or highlighted bill's detail panel, unless one is already open.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanView))]
    private async Task ViewDetailsAsync(SaleRow? row)
    {
        // A null parameter falls back to the highlighted row. An already open panel makes the call
        // do nothing rather than replace that panel.
        var target = row ?? SelectedRow;
        if (target is null || Details is not null)
        {
            return;
        }

        try
        {
            await OpenDetailsAsync(target.Id);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // The failure goes to the page's error line, and no panel opens.
            LoadError = "This bill couldn't be loaded. Check the connection to the store database.";
        }
    }

    /// <summary>
    /// Opens a bill's detail panel, optionally with a message on its reprint line.
    /// </summary>
    /// <param name="saleId">The sale's database id.</param>
    /// <param name="message">The reprint line's text, or null for the empty line.</param>
    /// <param name="messageIsProblem">Whether <paramref name="message"/> reports a problem.</param>
    private async Task OpenDetailsAsync(long saleId, string? message = null, bool messageIsProblem = false)
    {
        // A bill the store no longer returns opens nothing and reports no error.
        var detail = await _history.GetAsync(saleId);
        if (detail is null)
        {
            return;
        }

        // No return reader — no return lines, and no return button.
        var returnsContext = _returns is null ? null : await _returns.LoadAsync(saleId);
        // The returns context is loaded whenever a reader exists, even on a read-only till, so
        // past refunds still show. The return callback is passed only when writes are allowed, and
        // a null callback keeps the return button hidden.
        var panel = new SaleDetailsViewModel(detail, _history, _clock, returnsContext,
            // Without a return reader, or when the licence can't write, the return button must not appear.
            _returns is not null && _licence.CanWrite ? () => OpenReturnAsync(saleId) : null);
        // When the panel closes itself it clears Details, which allows opening bills and scanning
        // again.
        panel.Closed += () => Details = null;
        // The message is applied only when one is given; otherwise the panel's reprint line keeps
        // its default.
        if (message is not null)
        {
            panel.ReprintFailed = messageIsProblem;
            panel.ReprintMessage = message;
        }

        // Assigned last, so the panel appears only once it is fully built.
        Details = panel;
    }

    /// <summary>
    /// Opens the return dialog for a sale from its detail panel's Return button. Loading the
    /// workflow is a read; nothing is written until the dialog's own Confirm succeeds.
    /// </summary>
    /// <param name="saleId">The sale's database id.</param>
    private async Task OpenReturnAsync(long saleId)
    {
        // The panel's conditions are checked again here, and no second form can open over an open
        // one.
        if (_returns is null || ReturnDialog is not null || !_licence.CanWrite)
        {
            return;
        }

        try
        {
            // The context is read afresh here, separately from the one the panel was built with.
            var context = await _returns.LoadAsync(saleId);
            if (context is null)
            {
                return;
            }

            // The form receives the clock's time at the moment of opening. Its close callback
            // starts OnReturnClosedAsync without awaiting it.
            ReturnDialog = new ReturnItemsViewModel(context, _returns, _clock.Now, outcome => _ = OnReturnClosedAsync(saleId, outcome));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LoadError = "This bill couldn't be loaded for a return. Check the connection to the store database.";
        }
    }

    /// <summary>
    /// The return dialog's outcome: a refund reloads the page and opens the bill panel again with
    /// the result on its reprint line; an exchange closes the panel and raises
    /// <see cref="ExchangeRequested"/> with the customer's credit.
    /// </summary>
    /// <param name="saleId">The returned bill.</param>
    /// <param name="outcome">What the close said.</param>
    private async Task OnReturnClosedAsync(long saleId, ReturnItemsOutcome outcome)
    {
        // The form is cleared first for every outcome, including one that matches neither case
        // below.
        ReturnDialog = null;
        if (outcome is ReturnItemsOutcome.Refunded refunded)
        {
            // The stale panel is dropped and the page reloaded, so the list, the totals and the
            // reopened panel all include the new refund.
            Details = null;
            await ReloadAsync();
            var createdReturn = refunded.Return;
            // A receipt problem replaces the success text and marks the line as a problem.
            // Otherwise the line names the new return number and its refund amount.
            await OpenDetailsAsync(
                saleId,
                refunded.ReceiptProblem ?? $"Return {createdReturn.ReturnNo} saved · refund Rs {Money.Format(createdReturn.RefundTotal)} to the customer.",
                refunded.ReceiptProblem is not null);
        }
        else if (outcome is ReturnItemsOutcome.Exchange exchange)
        {
            // No reload happens here. The credit goes to whoever handles ExchangeRequested and is
            // dropped if nobody does.
            Details = null;
            ExchangeRequested?.Invoke(exchange.Credit);
        }
    }

    /// <summary>
    /// Scan or Enter while bills are in view: if what arrived is a bill number, it becomes the
    /// search, and when a bill with exactly that number exists its details open. A number without
    /// its hyphen is tried with one; if that matches nothing, nothing changes. While a dialog of
    /// this page is open, the scan is ignored.
    /// </summary>
    /// <param name="code">The scanned code.</param>
    public async void OnScanned(string code)
    {
        // Surrounding whitespace is removed before the code is checked.
        var term = code.Trim();
        var guessed = false;
        // A hyphen is tried only for codes that aren't already bill numbers and for which
        // WithHyphen offers a form. The guessed flag records that the term was altered.
        if (!BillNumbers.IsBillNumber(term) &&
            BillNumbers.WithHyphen(term) is { } withHyphen)
        {
            term = withHyphen;
            guessed = true;
        }

        // Scans are ignored while any dialog is open. Anything that still isn't a bill number is
        // dropped without a message.
        if (HasOpenDialog || !BillNumbers.IsBillNumber(term))
        {
            return;
        }

        try
        {
            // The search can return bills whose numbers only contain the term, so the exact number
            // is picked out of the matches below.
            var matches = await _history.ListAsync(Period.Range, Period.From, term);
            var match = matches.FirstOrDefault(s => s.BillNo == term);
            if (guessed && match is null)
            {
                // A guessed number that matches nothing leaves the box as it was.
                return;
            }

            // An exact-number scan, or an unaltered scan with no exact match, becomes the search
            // text, which reloads the list.
            SearchText = term;
            // HasOpenDialog is checked again because a dialog may have opened during the await
            // above.
            if (match is not null && !HasOpenDialog)
            {
                SelectedRow = Rows.FirstOrDefault(r => r.Id == match.Id);
                await OpenDetailsAsync(match.Id);
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LoadError = "This bill couldn't be loaded. Check the connection to the store database.";
        }
    }

    /// <summary>
    /// Renders a moment in the clock's offset: "Today", "Yesterday", or the day's date, followed by
    /// the time.
    /// </summary>
    public string WhenText(DateTime atUtc)
    {
        // Now is read once for its offset, so the bill's moment is shown in the clock's zone
        // rather than the machine's.
        var now = _clock.Now;
        // SpecifyKind treats the stored value as UTC whatever its Kind says. For example, 18:30
        // UTC at a +05:30 offset becomes 00:00 on the next day, so the label can name a different
        // day than the UTC date.
        var local = new DateTimeOffset(DateTime.SpecifyKind(atUtc, DateTimeKind.Utc)).ToOffset(now.Offset);
        var time = local.ToString("h:mm tt", Display);
        var day = DateOnly.FromDateTime(local.DateTime);
        // Today comes from the same clock, so the label agrees with the period filter's idea of
        // today.
        if (day == Today)
        {
            return "Today, " + time;
        }

        // Anything older than yesterday shows the weekday, day and short month, then the time,
        // such as ", 3:05 PM".
        return day == Today.AddDays(-1)
            ? "Yesterday, " + time
            : local.ToString("ddd d MMM", Display) + ", " + time;
    }
}
