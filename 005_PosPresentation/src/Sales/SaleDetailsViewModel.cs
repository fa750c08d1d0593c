/*
 * Builds the display text for one past sale from a SaleDetail and an optional ReturnContext, all
 * in the constructor, so every property except PrintedText and the reprint state is fixed once the
 * object exists. Times are shown in the clock's current offset, and quantities use en-US with up
 * to three decimals. Reprint goes through ISalesHistory: a successful print stores the print time
 * only if none was stored before and re-raises PrintedText, while a failure shows the message it
 * returned. The Return and Close commands only invoke the caller's action or raise Closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Pos.Core.Abstractions;
using Pos.Core.Billing;
using Pos.Core.Sales;
using Pos.Core.Suppliers;

namespace Pos.Presentation.Sales;

/// <summary>
/// One item line on the receipt: name, qty, price, amount.
/// </summary>
public sealed record SaleDetailLine(
    string Name,
    string QtyText,
    string PriceText,
    string AmountText);

/// <summary>
/// The cashier's window onto a past bill: its items at the prices they
/// were sold at, and a Reprint.
/// </summary>
/// <remarks>
/// Bills are append-only, so there is deliberately nothing to change —
/// no editing, no delete.
/// <para>
/// Everything the screen shows was stored at sale time: the counter name
/// is a snapshot, and the prices are snapshot prices, unchanged by any
/// item-master edit since. A bill for an item later deleted still shows
/// its name.
/// </para>
/// </remarks>
public sealed partial class SaleDetailsViewModel : ObservableObject
{
    /// <summary>
    /// A fixed culture, so dates and quantities read the same whatever the machine's locale. The
    /// "0.###" format drops trailing zeros: 1.500 shows as "1.5" and 2 shows as "2".
    /// </summary>
    private static readonly CultureInfo Display = CultureInfo.GetCultureInfo("en-US");

    private readonly ISalesHistory _history;
    private readonly IClock _clock;

    private DateTime? _printedAtUtc;

    public SaleDetailsViewModel(
        SaleDetail detail, ISalesHistory history, IClock clock,
        ReturnContext? returns = null, Action? startReturn = null)
    {
        _history = history;
        _clock = clock;
        _startReturn = startReturn;

        // The "Returned" strip, when the sale carries returns.
        if (returns is not null)
        {
            // With a return context that has no returns, the strip text stays null. With no
            // context at all, ReturnedText is null, ReturnNotes is empty and CanReturn is false.
            ReturnedText = returns.Returns.Count == 0 ? null
                : $"Returned {returns.ReturnedItems.ToString("0.###", Display)} of {detail.Items.ToString("0.###", Display)} items · Rs {Money.Format(returns.RefundedSoFar)} refunded";
            ReturnNotes = returns.Returns.Select(r =>
                $"{r.ReturnNo} · {r.Items.ToString("0.###", Display)} {(r.Items == 1 ? "item" : "items")} · Rs {Money.Format(r.Total)}{(r.IsExchange ? " (exchange)" : string.Empty)} · {r.Cashier}").ToList();
            // Return is offered only when the caller passed a return flow and at least one line
            // still has a returnable quantity above zero.
            CanReturn = startReturn is not null && returns.Lines.Any(l => l.Returnable > 0m);
        }

        Sale sale = detail.Sale;
        SaleId = sale.Id;
        Title = $"Bill #{sale.BillNo}";

        // The stored time is marked as UTC before conversion, so an Unspecified kind is not read
        // as local time. The conversion uses the clock's offset now, not the offset in force at
        // the time of the sale.
        DateTimeOffset at = new DateTimeOffset(
            DateTime.SpecifyKind(sale.CreatedAtUtc, DateTimeKind.Utc)).ToOffset(clock.Now.Offset);
        Subtitle = $"{at.ToString("ddd, d MMM yyyy", Display)} · {at.ToString("h:mm tt", Display)}"
                   + $" · {sale.Cashier} · {detail.CounterName}";

        Lines = sale.Lines
            .Select(l => new SaleDetailLine(
                // The snapshot name, with only its units kept.
                Billing.DisplayText.KeepUnits(l.NameSnapshot),
                // A pack line shows its pack text in place of the quantity.
                QtyText: l.PackText ?? l.Qty.ToString("0.###", Display),
                // A pack line shows a price only when it holds a single
                // row; any other line shows its unit price.
                PriceText: (l.PackText is null
                           ? Money.Format(l.UnitPrice)
                           : PackRows.Parse(l.PackRows) is { Count: 1 } rows
                               ? Money.Format(rows[0].Price) : string.Empty),
                AmountText: Money.Format(l.Amount)))
            .ToList();

        // The count comes from the detail, not from Lines.Count, so it totals quantities rather
        // than rows: three lines of 2, 1 and 0.5 show "Subtotal (3.5 items)".
        SubtotalLabel = $"Subtotal ({detail.Items.ToString("0.###", Display)} items)";
        SubtotalText = Money.Format(sale.Subtotal);
        // A discount of zero or below shows as a plain "0" rather than a minus amount.
        DiscountText = sale.Discount > 0m
            ? $"− {Money.Format(sale.Discount)}"
            : "0";
        TotalText = Money.Format(sale.Total);

        CashText = Money.Format(sale.CashReceived);
        ChangeText = Money.Format(sale.Change);
        // Null unless some return credit was applied, which lets HasCredit hide the Advance row.
        CreditText = sale.ReturnCredit > 0m ? Money.Format(sale.ReturnCredit) : null;

        // The amount panel: how the bill was paid — the mode alone, or a
        // split — and each non-cash payment's share. Cash is left out; its
        // amounts are the cash rows above.
        PaymentModeText = ReceiptText.PaymentMode(sale);
        // Non-cash payments keep the order of their recorded line numbers, whatever order the
        // collection holds them in.
        OtherPayments = sale.Payments
            .Where(p => p.Method != PaymentMethod.Cash)
            .OrderBy(p => p.LineNo)
            .Select(p => new SaleDetailPayment(
                PaymentModes.Name(p.Method),
                p.Reference,
                Money.Format(p.Amount)))
            .ToList();

        // Seeded from the sale. A reprint changes it only when no print time was recorded.
        _printedAtUtc = sale.ReceiptPrintedAtUtc;
    }

    public string? ReturnedText { get; }

    /// <summary>Each return against this sale, one line each.</summary>
    public IReadOnlyList<string> ReturnNotes { get; } = [];

    /// <summary>
    /// The value of returned items taken as advance against the next
    /// purchase; null when this sale carries none, so the amount panel's
    /// Advance row stays collapsed.
    /// </summary>
    public string? CreditText { get; }

    public bool HasCredit => CreditText is not null;

    // The mode alone when the bill was paid one way, otherwise the split;
    // OtherPayments lists its non-cash shares with their references.
    public string PaymentModeText { get; } = "Cash";

    public IReadOnlyList<SaleDetailPayment> OtherPayments { get; } = [];

    public bool CanReturn { get; }

    [RelayCommand]
    private void ReturnItems()
        => _startReturn?.Invoke();

    /// <summary>The caller's return flow; null when none was given.</summary>
    private readonly Action? _startReturn;

    public event Action? Closed;

    public long SaleId { get; }

    public string Title { get; }

    public string Subtitle { get; }

    public IReadOnlyList<SaleDetailLine> Lines { get; }

    public string SubtotalLabel { get; }

    public string SubtotalText { get; }

    public string DiscountText { get; }

    public string TotalText { get; }

    public string CashText { get; }

    public string ChangeText { get; }

    /// <summary>
    /// Computed again on every read against the clock's current time, which is why a successful
    /// reprint raises a change for it.
    /// </summary>
    public string PrintedText => SalesHistoryService.PrintedText(_printedAtUtc, _clock.Now);

    [RelayCommand(CanExecute = nameof(CanReprint))]
    private async Task ReprintAsync()
    {
        // Setting this disables the command through CanReprint before the await, so the button
        // cannot be pressed again while the print is in progress.
        IsPrinting = true;
        try
        {

            // A result that is neither Printed nor Failed leaves the earlier message and flag as
            // they were.
            ReprintResult result = await _history.ReprintAsync(SaleId);
            if (result is ReprintResult.Printed printed)
            {
                // "??=" keeps the earliest known print time: a reprint fills it in only for a
                // receipt never printed before.
                _printedAtUtc ??= printed.PrintedAtUtc;
                ReprintFailed = false;
                ReprintMessage = $"Receipt sent to “{printed.PrinterName}”.";
                OnPropertyChanged(nameof(PrintedText));
                OnPropertyChanged("IsPrinted");
            }
            else if (result is ReprintResult.Failed failed)
            {
                ReprintFailed = true;
                ReprintMessage = failed.Message;
            }
        }
        finally
        {
            IsPrinting = false;
        }
    }

    private bool CanReprint() => !IsPrinting;

    /// <remarks>Single-flight: without this a second press would queue a
    /// second print. Cleared in the <c>finally</c> — a printer fault must not
    /// leave the button dead.</remarks>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ReprintCommand))]
    private bool _isPrinting;

    [ObservableProperty]
    private string? _reprintMessage;

    [ObservableProperty]
    private bool _reprintFailed;

    [RelayCommand]
    private void Close()
        => Closed?.Invoke();
}

/// <summary>
/// A mode and what it collected.
/// </summary>
public sealed record ModeTotal(string Name, string AmountText);

/// <summary>
/// One recorded non-cash payment on the bill, with its transaction
/// reference; cash is the amount panel's row and never listed here.
/// </summary>
/// <remarks>
/// <see cref="Label"/> is the name, followed by the reference when there
/// is one: "UPI · TID 123456789012".
/// </remarks>
public sealed record SaleDetailPayment(string Name, string? Reference, string AmountText)
{
    /// <summary>
    /// A null or empty reference gives the bare name, for example "Card".
    /// </summary>
    public string Label => Reference is { Length: > 0 } tid
        ? $"{Name} · TID {tid}"
        : Name;
}
