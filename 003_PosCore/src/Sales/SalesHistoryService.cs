/*
 * Answers the till's sales questions by turning a window, a day or a search term into a store
 * query, and reprints a bill. Listing and totals read the clock once and let SalesRanges.Bounds
 * map the window to UTC instants before calling the store. A return or bill search skips the
 * window and spans all time. Reprinting reads the sale again, prints it, and only then records the
 * print time, turning printer and other errors into a Failed result. PrintedText formats that
 * stored time for a bill's row.
 */
namespace Pos.Core.Sales;

using Pos.Core.Abstractions;

/// <summary>The till's own questions about what it sold, and of whom.</summary>
/// <remarks>
/// The one place the Sales tab's windows become UTC bounds and that a reprint
/// finds its printer. Mapping a window to its instants lives in
/// <see cref="SalesRanges.Bounds"/>; reading is delegated to <see cref="ISalesStore"/>.
/// </remarks>
public sealed class SalesHistoryService : ISalesHistory
{
    private readonly ISalesStore _store;
    private readonly IReceiptPrinter _printer;
    private readonly IClock _clock;

    /// <summary>
    /// The most bills one list returns. The windows can be years of business, so the answer is a
    /// cap rather than a row per sale the shop ever made; the next page is the search box.
    /// </summary>
    public const int Limit = 5000;

    /// <summary>Builds the service over its store, printer and clock.</summary>
    public SalesHistoryService(ISalesStore store, IReceiptPrinter printer, IClock clock)
    {
        _store = store;
        _printer = printer;
        _clock = clock;
    }

    /// <summary>
    /// Precedence is fixed: a return term beats a bill term, and either beats the date window; day
    /// and to only matter when neither search is present.
    /// </summary>
    public Task<IReadOnlyList<SaleSummary>> ListAsync(SalesRange range, DateOnly? day, string? billSearch = null, CancellationToken ct = default, DateOnly? to = default)
    {
        // A receipt number is matched on its own, across every day: a return hands one back,
        // and the shop is looking for it whichever day the sale was made.
        var returnTerm = SalesRanges.ReturnTerm(billSearch);
        if (returnTerm is not null)
        {
            // MinValue to MaxValue spans every sale; the Limit cap still applies.
            return _store.ListAsync(DateTime.MinValue, DateTime.MaxValue, null, Limit, ct, returnTerm);
        }

        // The window stops mattering once there is a search: BILL000041 is wherever it is, and
        // a search box the shopkeeper has to date-hunt first is not one.
        var term = SalesRanges.BillTerm(billSearch);
        if (term.Length > 0)
        {
            return _store.ListAsync(DateTime.MinValue, DateTime.MaxValue, term, Limit, ct, null);
        }

        // The clock is read once here, so both bounds come from the same instant.
        var (fromUtc, toUtc) = SalesRanges.Bounds(range, _clock.Now, day, to);
        return _store.ListAsync(fromUtc, toUtc, null, Limit, ct, null);
    }

    public Task<SalesTotals> TotalsAsync(SalesRange range, DateOnly? day, DateOnly? to, CancellationToken ct = default)
    {
        var (fromUtc, toUtc) = SalesRanges.Bounds(range, _clock.Now, day, to);
        // Totals take no search term, so they always follow the date window, even when the list is
        // showing a search.
        return _store.TotalsAsync(fromUtc, toUtc, ct);
    }

    public Task<SaleDetail?> GetAsync(long saleId, CancellationToken ct = default)
        => _store.GetAsync(saleId, ct);

    public async Task<ReprintResult> ReprintAsync(long saleId, CancellationToken ct = default)
    {
        // The bill is read again rather than taken off the screen: the reprint is the state of
        // the sale at the minute it is asked for, not at the minute the list was drawn.
        var detail = await _store.GetAsync(saleId, ct);
        if (detail is null)
        {
            return new ReprintResult.Failed("This sale can't be found.");
        }

        // Cancellation is not caught below, so a cancelled reprint throws instead of returning
        // Failed.
        try
        {
            var printer = await _printer.PrintAsync(detail.Sale, ct);
            var now = _clock.Now.UtcDateTime;

            // The receipt is printed before it is marked: a print that failed must not leave
            // a "last printed" time behind.
            await _store.MarkReceiptPrintedAsync(saleId, now, ct);
            return new ReprintResult.Printed(printer, detail.Sale.ReceiptPrintedAtUtc ?? now);
        }
        catch (ReceiptPrinterException exception)
        {
            // The printer says what went wrong in one line; that line is what the till says.
            return new ReprintResult.Failed(exception.Message);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any other error lands here with this prefix, including one raised while recording
            // the print time after the paper has already come out.
            return new ReprintResult.Failed("The receipt didn't print: " + exception.Message);
        }
    }

    /// <summary>
    /// The line on a bill's row that says whether, and when, a receipt was printed.
    /// </summary>
    /// <remarks>
    /// Day first, time after - the order the shop reads a window in - and the clock's own
    /// offset rather than the cashier's zone. The month is spelled out because a stranger's
    /// eye stops a syllable into a bare "10". The culture is fixed rather than read from the
    /// OS, for the same reason the money format is: the text must not read differently because
    /// somebody else's setup does.
    /// </remarks>
    public static string PrintedText(DateTime? printedAtUtc, DateTimeOffset now)
    {
        if (printedAtUtc is not { } at)
        {
            return "Receipt not printed";
        }

        // The stored value is treated as UTC whatever its Kind, then shown in now's offset; for
        // example, 14:05 UTC with a +05:00 offset shows as 7:05 PM.
        var local = new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Utc)).ToOffset(now.Offset);
        var culture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        // Comparing local dates in the same offset decides between a time-only text for today and
        // a weekday, day, short month and time for any other day.
        return local.Date == now.Date
            ? "Receipt printed at " + local.ToString("h:mm tt", culture)
            : "Receipt printed on " + local.ToString("ddd d MMM, h:mm tt", culture);
    }
}
