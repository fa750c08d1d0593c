/*
 * Turns one goods receipt and its detail record into fixed display strings once, in the
 * constructor, so the view only binds to ready text. Each receipt line is wrapped in
 * ReceiptDetailLine for the table, and the total, stock added and rejected count come from the
 * same lines. Reversal runs as a small sequence: StartReverse opens the reason form,
 * ConfirmReverseAsync sends the reason through IGoodsReceipts and then either closes the view or
 * shows the refusal, and CancelReverse or Close backs out. Closed tells the host whether anything
 * changed, and ReturnItemsRequested hands the receipt on to a returns flow.
 */
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Billing;
using Pos.Core.Catalog;
using Pos.Core.Suppliers;

namespace Pos.Presentation.Suppliers;

/// <summary>One row of the receipt body — the name, how much came in and
/// at what cost, and the stock it added.</summary>
public sealed record ReceiptDetailLine(GoodsReceiptLine Line)
{
    public string Name => Line.NameSnapshot;
    public string Quantity => GoodsReceiptRules.QuantityText(Line);
    /// <summary>
    /// When the line was bought by the pack, the cost is per pack, not per unit; for example, a
    /// pack size of 12 appends " / pack".
    /// </summary>
    public string Cost => $"{ProductRules.FormatAmount(Line.Cost)}"
        + (Line.PackSize > 1 ? " / pack" : string.Empty);
    public string Amount => Money.Format(Line.Amount);
    /// <summary>
    /// Stock is always shown as an addition with group separators, so a StockQty of 1250 reads
    /// "+1,250".
    /// </summary>
    public string Stock => $"+{Line.StockQty.ToString("N0", CultureInfo.InvariantCulture)}";
    /// <summary>
    /// With no expiry date the whole text is null, even when a batch number exists; a batch is
    /// shown only as a prefix to an expiry.
    /// </summary>
    public string? Expiry => Line.ExpiryDate is { } date
        ? (Line.BatchNo is { } batch ? $"Batch {batch} · " : string.Empty)
          + $"expires {date.ToString("d MMM yyyy", CultureInfo.GetCultureInfo("en-US"))}"
        : null;
}

/// <summary>
/// One posted receipt in full, with the reversal form behind it.
///
/// Reversing confirms in a second panel rather than a dialog: the toggle
/// <see cref="IsReversing"/> shows the reason form in place.
/// </summary>
public sealed partial class ReceiptDetailsViewModel : ObservableObject
{
    private readonly IGoodsReceipts _receipts;

    // Dates are written with abbreviated month names in one fixed culture,
    // so a receipt date reads the same whatever the machine's settings.
    private static readonly CultureInfo Display =
        CultureInfo.GetCultureInfo("en-US");

    public ReceiptDetailsViewModel(IGoodsReceipts receipts, ReceiptDetail detail)
    {
        _receipts = receipts;
        GoodsReceipt receipt = detail.Receipt;

        Id = receipt.Id;
        // A receipt without a number has not been posted yet, so the title falls back to "Draft".
        Title = receipt.ReceiptNo ?? "Draft";
        Status = receipt.Status;
        Supplier = detail.SupplierName;

        var invoice = receipt.InvoiceNo ?? "No invoice number";
        var invoiceDate = receipt.InvoiceDate is { } date
            ? $" · {date.ToString("d MMM yyyy", Display)}"
            : string.Empty;
        Invoice = $"{invoice}{invoiceDate}";

        // Posting details win, and the creation details stand in when they are missing; the
        // counter suffix is dropped when the counter name is empty.
        Saved = $"Received by {receipt.PostedBy ?? receipt.CreatedBy} on "
            + Local(receipt.PostedAtUtc ?? receipt.CreatedAtUtc)
            + (detail.CounterName.Length > 0 ? $" · {detail.CounterName}" : string.Empty);

        // Built only for reversed receipts; for every other status this is null, so no reversal
        // line is shown.
        Reversed = receipt.Status is ReceiptStatus.Reversed
            ? $"Reversed by {receipt.ReversedBy} on "
              + $"{Local(receipt.ReversedAtUtc!.Value)}: {receipt.ReverseReason}"
            : null;

        Notes = receipt.Notes;

        Lines = receipt.Lines.Select(l => new ReceiptDetailLine(l)).ToList();
        TotalText = $"Rs {Money.Format(receipt.Total)}";
        // Sums the StockQty of all lines, the same figures the rows show, so the footer matches
        // the rows added up.
        StockText = $"+{receipt.Lines.Sum(l => l.StockQty).ToString("N0", Display)} into stock";

        // Deliveries rejected part-way: said only when there is any — a
        // receipt with none reads as if everything that came in was kept.
        var rejected = receipt.Lines.Sum(l => l.Rejected);
        RejectedText = rejected > 0
            ? $"{rejected.ToString("N0", Display)} rejected at delivery (not taken)"
            : null;
        // Only posted receipts can be reversed, and only while the receipt store reports no
        // read-only reason.
        CanReverse = receipt.Status is ReceiptStatus.Posted
            && receipts.WhyReadOnly is null;
    }

    public long Id { get; }
    public string Title { get; }
    public ReceiptStatus Status { get; }
    public string Supplier { get; }
    public string Invoice { get; }
    public string Saved { get; }
    public string? Reversed { get; }
    public string? Notes { get; }
    public IReadOnlyList<ReceiptDetailLine> Lines { get; }
    public string TotalText { get; }
    public string StockText { get; }
    public string? RejectedText { get; }
    public bool CanReverse { get; }
    public bool IsReversed => Status is ReceiptStatus.Reversed;

    [ObservableProperty]
    private bool _isReversing;

    [ObservableProperty]
    private string _reasonText = string.Empty;

    [ObservableProperty]
    private string? _reverseError;

    /// <summary>
    /// Any edit to the reason clears the last refusal, so an old message does not sit under new
    /// text.
    /// </summary>
    partial void OnReasonTextChanged(string value) => ReverseError = null;

    /// <summary>
    /// While busy, the confirm command is disabled, which stops a second reversal request being
    /// sent during the await.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmReverseCommand))]
    private bool _isBusy;

    /// <summary>
    /// Raised with true after a reversal is saved, so the host can reload, and with false on a
    /// plain close.
    /// </summary>
    public event Action<bool>? Closed;

    /// <summary>Raised with the receipt's id and <see cref="Title"/> when
    /// items from it are to be returned.</summary>
    public event Action<long, string>? ReturnItemsRequested;

    /// <summary>Whether this view offers Return items.</summary>
    public bool CanReturnItems { get; init; }

    [RelayCommand]
    private void ReturnItems()
    {
        // Not while reversing: a return raised then would move the view
        // mid-decision over a receipt whose fate is not decided yet.
        if (CanReturnItems && !IsReversing)
            ReturnItemsRequested?.Invoke(Id, Title);
    }

    [RelayCommand]
    private void StartReverse()
    {
        if (CanReverse)
            IsReversing = true;
    }

    [RelayCommand]
    private void CancelReverse()
    {
        IsReversing = false;
        ReasonText = string.Empty;
        ReverseError = null;
    }

    private bool CanConfirm() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmReverseAsync()
    {
        IsBusy = true;
        try
        {
            // A refusal comes back as a result and is shown under the
            // reason field rather than thrown.
            ReceiptResult result = await _receipts.ReverseAsync(Id, ReasonText);
            // On success the view closes at once; the finally block still clears IsBusy.
            if (result is ReceiptResult.Saved)
            {
                Closed?.Invoke(true);
                return;
            }

            // Any result other than Saved or Refused leaves the form open with no message.
            if (result is ReceiptResult.Refused refused)
                ReverseError = refused.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Close()
    {
        // While the reason form is open, Close backs out of the form first instead of leaving the
        // view.
        if (IsReversing)
        {
            CancelReverse();
            return;
        }
        Closed?.Invoke(false);
    }

    // The page reads local time throughout, because the operating day is
    // the shop's, not UTC's.
    private static string Local(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc)
            .ToLocalTime()
            .ToString("d MMM yyyy, h:mm tt", Display);
}
