/*
 * Keeps one row per bill line, builds a return request from the rows with a quantity above zero,
 * and asks the returns service to price it whenever a row changes or the reason is edited. The
 * priced result sets the total, each row's amount and whether refund or exchange may run. Refund
 * sends a freshly built request and closes through the callback only when the return was saved.
 * Exchange passes the last priced return on as credit, and cancel closes without acting. The key
 * handlers move the selection and forward to the selected row's commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Billing;
using Pos.Core.Sales;
using Pos.Presentation.Shell;

namespace Pos.Presentation.Sales;

public sealed partial class ReturnItemsViewModel : ObservableObject
{
    /// <summary>
    /// The list is static, so every screen shares the same hint list.
    /// </summary>
    public static readonly IReadOnlyList<ShortcutHint> Keys = new[]
    {
        new ShortcutHint(new[] { "↑", "↓" }, "Choose item"),
        new ShortcutHint(new[] { "+", "−" }, "Return quantity"),
        new ShortcutHint(new[] { "A" }, "Return all"),
        new ShortcutHint(new[] { "Ctrl", "Enter" }, "Refund"),
        new ShortcutHint(new[] { "Esc" }, "Cancel"),
    };

    private readonly IReturns _returns;
    private readonly Action<ReturnItemsOutcome> _closed;
    /// <summary>
    /// Holds the last priced preview. It is null when no quantity is picked or when the preview
    /// gave no priced return. RefundText and Exchange read it.
    /// </summary>
    private NewReturn? _priced;
    [ObservableProperty] private ReturnRowViewModel? _selectedRow;
    [ObservableProperty] private string _reason = string.Empty;
    [ObservableProperty] private bool _printReceipt = true;
    [ObservableProperty] private string? _problem;
    [ObservableProperty] private string _totalText = "0";
    [ObservableProperty] private string? _error;
    /// <summary>
    /// A change to either flag re-queries CanAct, so the refund and exchange buttons always enable
    /// and disable together.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RefundCommand), nameof(ExchangeCommand))]
    private bool _canSubmit;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RefundCommand), nameof(ExchangeCommand))]
    private bool _isBusy;

    public ReturnItemsViewModel(ReturnContext context, IReturns returns, DateTimeOffset now, Action<ReturnItemsOutcome> closed)
    {
        Context = context;
        _returns = returns;
        _closed = closed;
        Title = "Return items · Bill #" + context.Sale.BillNo;
        // A row gets "All returned already" when nothing is returnable, otherwise the window
        // check's result. Each row receives Reprice, so any change to a row reprices the whole
        // return.
        Rows = context.Lines.Select(l => new ReturnRowViewModel(
            l,
            l.Returnable <= 0 ? "All returned already" : ReturnRules.WindowProblem(l, context.Sale, now),
            Reprice,
            r => SelectedRow = r)).ToList();
        // Selects the first row that is not blocked. If every row is blocked, the first row is
        // still selected so the keys have a target. The selection is null only when there are no
        // rows.
        SelectedRow = Rows.FirstOrDefault(r => !r.IsBlocked) ?? Rows.FirstOrDefault();
        // Prices once at the start so the total and buttons match the rows before any input.
        Reprice();
    }

    public ReturnContext Context { get; }
    public string Title { get; }

    /// <summary>
    /// Once earlier refunds exist, the text shows the amount already refunded instead of the
    /// discount.
    /// </summary>
    public string BillText => Context.RefundedSoFar > 0
        ? $"Bill total Rs {Money.Format(Context.Sale.Total)} · Rs {Money.Format(Context.RefundedSoFar)} refunded before"
        : "Bill total Rs " + Money.Format(Context.Sale.Total) + (Context.Sale.Discount > 0 ? " (after a Rs " + Money.Format(Context.Sale.Discount) + " discount)" : string.Empty);

    public string? DiscountNote => Context.Sale.Discount > 0
        ? Context.Mode == RefundDiscountMode.Full
            ? "This bill had a discount: items refund their full price (Settings → POS preferences)."
            : "This bill had a discount: each item refunds its price less its share of the discount (Settings → POS preferences)."
        : null;

    public IReadOnlyList<ReturnRowViewModel> Rows { get; }
    public bool HasReturnable => Rows.Any(r => !r.IsBlocked);

    public string RefundText => _priced is null ? "Refund" : "Refund Rs " + Money.Format(_priced.Total);

    partial void OnReasonChanged(string value) => Reprice();
    /// <summary>
    /// IsSelected lives on each row, so the old row is cleared and the new one set. This keeps a
    /// single row marked.
    /// </summary>
    partial void OnSelectedRowChanged(ReturnRowViewModel? oldValue, ReturnRowViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.IsSelected = false;
        }
        if (newValue is not null)
        {
            newValue.IsSelected = true;
        }
    }

    private void Reprice()
    {
        Error = null;
        var request = Request();
        // When no lines are picked, the service is not called, so the total shows 0 and both
        // actions stay disabled.
        var preview = request.Lines.Count == 0 ? (priced: null, problem: null) : _returns.Preview(Context, request);
        _priced = preview.priced;
        Problem = request.Lines.Count == 0 ? null : preview.problem;
        TotalText = Money.Format(preview.priced?.Total ?? 0m);
        foreach (var row in Rows)
        {
            // A row's amount sums every priced line with its sale line id. Rows missing from the
            // preview show 0.
            row.AmountText = Money.Format(preview.priced?.Lines.Where(l => l.SaleLineId == row.Line.SaleLineId).Sum(l => l.Amount) ?? 0m);
        }
        CanSubmit = preview.priced is not null;
        // RefundText is computed from _priced, so it needs an explicit change notification.
        OnPropertyChanged(nameof(RefundText));
    }

    private ReturnRequest Request() => new(
        Context.Sale.Id,
        Rows.Where(r => r.Qty > 0).Select(r => new ReturnRequestLine(r.Line.SaleLineId, r.Qty, r.Restock)).ToList(),
        Reason);

    private bool CanAct() => CanSubmit && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task RefundAsync()
    {
        // IsBusy disables both commands while the refund is awaited, and the finally block clears
        // it even if the call throws.
        IsBusy = true;
        try
        {
            // The request is rebuilt from the current rows here. Invalid and failed results leave
            // the screen open and show their message.
            switch (await _returns.RefundAsync(Context, Request(), PrintReceipt))
            {
                case ReturnResult.Saved saved:
                    _closed(new ReturnItemsOutcome.Refunded(saved.Return, saved.ReceiptProblem));
                    break;
                case ReturnResult.Invalid invalid:
                    Error = invalid.Message;
                    break;
                case ReturnResult.Failed failed:
                    Error = failed.Message;
                    break;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private void Exchange()
    {
        // Exchange uses the preview already shown to the cashier rather than pricing again.
        if (_priced is not null)
        {
            _closed(new ReturnItemsOutcome.Exchange(new ExchangeCredit(_priced)));
        }
    }

    [RelayCommand]
    private void Cancel() => _closed(new ReturnItemsOutcome.Cancelled());

    public void MoveSelection(int by)
    {
        if (Rows.Count == 0)
        {
            return;
        }
        // With no selection it starts at index 0. Otherwise it steps by the given amount and
        // clamps, so with 3 rows and the last one selected, +1 gives 3, which clamps back to 2.
        var index = SelectedRow is null ? 0 : Rows.ToList().IndexOf(SelectedRow) + by;
        SelectedRow = Rows[Math.Clamp(index, 0, Rows.Count - 1)];
    }

    /// <summary>
    /// The plus and minus keys run a row command only when that command allows it.
    /// </summary>
    public void IncreaseSelected() { if (SelectedRow?.IncreaseCommand.CanExecute(null) == true) SelectedRow.IncreaseCommand.Execute(null); }
    public void DecreaseSelected() { if (SelectedRow?.DecreaseCommand.CanExecute(null) == true) SelectedRow.DecreaseCommand.Execute(null); }
    public void AllSelected() { SelectedRow?.AllCommand.Execute(null); }
}
