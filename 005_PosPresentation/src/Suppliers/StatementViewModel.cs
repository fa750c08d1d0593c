/*
 * Shows a supplier's statement for a date range typed as text, and turns page actions into calls
 * on ISupplierAccounts or into events the page handles. LoadAsync parses both dates, fetches the
 * Statement and rebuilds Rows, and the derived balance properties refresh whenever Statement
 * changes. Printing goes straight to the accounts service, while exporting and recording a payment
 * are handed to the page through events. A reversal is a two-step flow: StartReverse opens the
 * panel, ConfirmReverseAsync saves and reloads, and Close reports through Closed whether anything
 * was reversed.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Billing;
using Pos.Core.Suppliers;

namespace Pos.Presentation.Suppliers;

/// <summary>What owed means for a supplier, between two dates.</summary>
/// <remarks>
/// Received and paid, running, newest first. The brought forward and closing figures are on the
/// page, because they are what a supplier asks first and the rows are how anyone checks them.
/// Reversing an entry reloads the statement, so the balance shows it at once.
/// </remarks>
public sealed partial class StatementViewModel : ObservableObject
{
    /// <summary>
    /// A fixed culture for the dates in the export file name, so the name does not change with the
    /// machine's culture settings.
    /// </summary>
    private static readonly CultureInfo Display = CultureInfo.GetCultureInfo("en-US");

    private readonly ISupplierAccounts _accounts;

    [ObservableProperty] private string _fromText;
    [ObservableProperty] private string _toText;
    [ObservableProperty] private string? _rangeError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BroughtForward), nameof(Closing), nameof(IsEmpty))]
    private Statement? _statement;

    [ObservableProperty] private IReadOnlyList<StatementRowView> _rows = Array.Empty<StatementRowView>();

    /// <summary>The row with its fields open for reversal, or null.</summary>
    [ObservableProperty] private StatementRowView? _reversing;

    [ObservableProperty] private string _reason = string.Empty;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _messageIsError;

    /// <summary>False until a reversal happens, so closing knows the page below is stale.</summary>
    private bool _changed;

    public StatementViewModel(ISupplierAccounts accounts, SupplierAccount account)
    {
        _accounts = accounts;
        Account = account;
        //The last 90 days; the brought forward figure carries the earlier balance, so the start
        //date is a view and the money is unchanged.
        _fromText = GoodsReceiptRules.FormatDate(accounts.Today.AddDays(-89));
        _toText = GoodsReceiptRules.FormatDate(accounts.Today);
    }

    public SupplierAccount Account { get; }

    public string Title => "Ledger · " + Account.Name;
    /// <summary>
    /// Only a null WhyReadOnly allows changes; StartReverse checks the same value again, so a
    /// hidden button is not the only guard.
    /// </summary>
    public bool CanChange => _accounts.WhyReadOnly is null;

    public string Subtitle => Account.Code + " · " + Account.TermsText;

    public string BroughtForward => Statement is null ? string.Empty : "Rs " + Money.Format(Statement.BroughtForward);
    public string Closing => Statement is null ? string.Empty : "Rs " + Money.Format(Statement.Closing);

    /// <summary>
    /// True only when a loaded statement has zero rows; a null Statement or null Rows gives false,
    /// so no "no entries" notice shows before the first load.
    /// </summary>
    public bool IsEmpty => Statement?.Rows?.Count is 0;
    public bool IsReverseOpen => Reversing is not null;

    public event System.Action<bool>? Closed;

    /// <summary>
    /// The file to save and the text to put in it. The page writes it rather than this class, so
    /// this class has no dependency on where the user wants a file. The name goes with the text,
    /// so the two never disagree.
    /// </summary>
    public event System.Action<string, string>? ExportRequested;

    /// <summary>Asks the page to record a payment to this supplier.</summary>
    public event System.Action<SupplierAccount>? PaymentRequested;

    /// <summary>
    /// Keeps the reversal panel's visibility in step with the selected row.
    /// </summary>
    partial void OnReversingChanged(StatementRowView? value) => OnPropertyChanged(nameof(IsReverseOpen));

    public async Task LoadAsync()
    {
        RangeError = null;
        var issues = new Dictionary<PaymentField, string>();
        // Both dates are parsed before either is checked, so one message can cover both being
        // missing.
        var from = SupplierLedgerRules.ParseDate(FromText, DateOnly.MaxValue, issues, PaymentField.Date);
        var to = SupplierLedgerRules.ParseDate(ToText, DateOnly.MaxValue, issues, PaymentField.Date);

        //A reversed range is a mistake, not a range with no rows; it says so rather than showing
        //an empty page the shopkeeper would read as there having been no purchases.
        if (from is null || to is null || (from.Value > to.Value))
        {
            RangeError = from is null || to is null
                ? "Enter both dates like 14/11/2026"
                : "The first date must be on or before the second";
            return;
        }

        // The load uses the range as typed now, so a reload after a reversal follows any edits to
        // the date fields.
        Statement = await _accounts.StatementAsync(Account.SupplierId, from.Value, to.Value);
        // A null statement still replaces the rows with an empty list, so rows from an earlier
        // range never stay next to missing balances.
        Rows = Statement?.Rows.Select(r => new StatementRowView(r)).ToList() ?? [];
    }

    [RelayCommand]
    private Task ShowAsync() => LoadAsync();

    [RelayCommand]
    private async Task PrintAsync()
    {
        if (Statement is null)
        {
            return;
        }

        // A null result means the print went through; any other text is shown to the user as the
        // error.
        var reason = await _accounts.PrintStatementAsync(Statement);
        if (reason is not null)
        {
            Message = reason;
            MessageIsError = true;
        }
        else
        {
            Message = "Sent to the receipt printer.";
            MessageIsError = false;
        }
    }

    [RelayCommand]
    private void Export()
    {
        if (Statement is not null)
        {
            // The name has the form "Ledger <code> <from> to <to>.csv", with both dates written as
            // year-month-day.
            var name = $"Ledger {Statement.SupplierCode} {Statement.From.ToString("yyyy-MM-dd", Display)} to {Statement.To.ToString("yyyy-MM-dd", Display)}.csv";
            ExportRequested?.Invoke(name, SupplierLedgerRules.Csv(Statement));
        }
    }

    /// <summary>Reports the outcome of the save the page made; null when nothing was saved.</summary>
    public void Exported(string? path)
    {
        if (path is not null)
        {
            Message = "Saved to " + path;
            MessageIsError = false;
        }
        else
        {
            // A null path means nothing was saved, for example when the save was cancelled, so any
            // earlier message is cleared and no error is shown.
            Message = null;
            MessageIsError = false;
        }
    }

    [RelayCommand]
    private void RecordPayment() => PaymentRequested?.Invoke(Account);

    [RelayCommand]
    private void StartReverse(StatementRowView row)
    {
        //Only a row that can be taken back, and never while the accounts are read only.
        if (row.CanReverse && _accounts.WhyReadOnly is null)
        {
            Reversing = row;
            // Clears the reason so text typed for an earlier row is not sent with this one.
            Reason = string.Empty;
            Message = null;
        }
    }

    [RelayCommand]
    private async Task ConfirmReverseAsync()
    {
        if (Reversing is not { } row)
        {
            return;
        }

        switch (await _accounts.ReverseAsync(row.Id, Reason))
        {
            case LedgerResult.Saved:
                // Set before the reload, so Close reports the change even if the reload stops on a
                // range error.
                _changed = true;
                Reversing = null;
                Message = "Reversed. The balance below includes it.";
                MessageIsError = false;
                // LoadAsync does not touch Message, so the confirmation stays on screen after the
                // balances refresh.
                await LoadAsync();
                break;

            // On refusal the panel stays open with the reason kept, so the user can edit it and
            // confirm again.
            case LedgerResult.Refused refused:
                Message = refused.Message;
                MessageIsError = true;
                break;
        }
    }

    [RelayCommand]
    private void Close()
    {
        // While the reversal panel is open, Close only dismisses the panel, and a second Close
        // leaves the page.
        if (Reversing is not null)
        {
            Reversing = null;
            return;
        }

        // Passes true only if a reversal was saved, so the page below knows whether to reload.
        Closed?.Invoke(_changed);
    }
}
