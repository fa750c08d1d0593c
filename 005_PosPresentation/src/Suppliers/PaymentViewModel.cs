/*
 * Backs the supplier payment form. The constructor pre-fills the amount and takes today's date
 * from the accounts service. Editing the amount, method or date clears that field's error.
 * SaveAsync sends the fields as a PaymentDraft to RecordPaymentAsync and turns the result into
 * Closed, per-field errors or a form-wide message. IsBusy disables Save while a request is in
 * flight.
 */
using Pos.Core.Catalog;
using Pos.Core.Suppliers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Pos.Presentation.Suppliers;

/// <summary>
/// Pay part of what the shop owes.
///
/// A payment reduces what the shop owes; it has no invoice, no mode,
/// no cart, and so it owns no cart-editing flags.  The supplier is
/// already chosen (the statement behind it), so there is no supplier
/// search here.
///
/// One <c>ClientKey</c> for the window's life; validation errors come
/// back keyed by <see cref="PaymentField"/>.
/// </summary>
public sealed partial class PaymentViewModel : ObservableObject
{
    /// <summary>
    /// Created once per view model and sent with every save attempt, so repeated saves from this
    /// window all carry the same key.
    /// </summary>
    private readonly Guid _clientKey = Guid.NewGuid();
    private readonly ISupplierAccounts _accounts;

    /// <summary>
    /// AfterText is computed from the amount, so every change here also raises a change for
    /// AfterText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AfterText))]
    private string _amountText;

    [ObservableProperty] private MethodOption? _method;
    [ObservableProperty] private string _dateText;
    [ObservableProperty] private string _reference = string.Empty;
    [ObservableProperty] private string _note = string.Empty;

    [ObservableProperty] private string? _amountError;
    [ObservableProperty] private string? _methodError;
    [ObservableProperty] private string? _dateError;
    [ObservableProperty] private string? _referenceError;
    [ObservableProperty] private string? _formError;

    /// <summary>
    /// Changing busy makes SaveCommand re-check CanSave, so Save is disabled during a save.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isBusy;

    /// <summary>The supplier being paid.</summary>
    public SupplierAccount Account { get; }

    /// <summary>The payment methods.</summary>
    public IReadOnlyList<MethodOption> Methods => MethodOption.All;

    public string Title    => "Pay supplier";
    public string Subtitle => Account.Name
        + " · owed Rs " + Core.Billing.Money.Format(Account.Balance)
        + (Account.Overdue > 0m ? " · Rs " + Core.Billing.Money.Format(Account.Overdue) + " overdue" : string.Empty);

    /// <summary>
    /// What the supplier is owed after this payment.
    /// </summary>
    public string AfterText
    {
        get
        {
            // The amount is parsed to 2 decimal places; text that won't parse, or a zero or
            // negative amount, gives an empty preview.
            if (!ProductRules.TryParseAmount(AmountText, 2, out decimal? amount)
                || !(amount is > 0m))
                return string.Empty;

            decimal after = Account.Balance - amount.Value;
            // Paying more than the balance makes after negative: a balance of 500 and an amount of
            // 700 give -200, shown as the supplier owing Rs 200.
            return after >= 0m
                ? "Owed after this payment: Rs " + Core.Billing.Money.Format(after)
                : "After this payment " + Account.Name + " owes you Rs " + Core.Billing.Money.Format(-after);
        }
    }

    /// <summary>Raised with <c>true</c> on save, <c>false</c> on cancel.</summary>
    public event Action<bool>? Closed;

    public PaymentViewModel(ISupplierAccounts accounts, SupplierAccount account)
    {
        _accounts = accounts;
        Account   = account;
        // The overdue amount takes priority: overdue 300 on a balance of 1000 pre-fills 300. With
        // nothing overdue and nothing owed, the box starts empty. Setting the backing fields
        // directly raises no change notifications during construction.
        _amountText = account.Overdue > 0m
            ? ProductRules.FormatAmount(account.Overdue)
            : account.Balance > 0m ? ProductRules.FormatAmount(account.Balance) : string.Empty;
        _dateText = GoodsReceiptRules.FormatDate(accounts.Today);
    }

    /// <summary>
    /// Each edit clears only its own field's error, and editing the reference or note leaves
    /// ReferenceError unchanged.
    /// </summary>
    partial void OnAmountTextChanged(string value) => AmountError = null;
    partial void OnMethodChanged(MethodOption? value)  => MethodError = null;
    partial void OnDateTextChanged(string value) => DateError = null;

    /// <summary>Pick a method.</summary>
    [RelayCommand]
    private void ChooseMethod(MethodOption? option) => Method = option;

    private bool CanSave() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        IsBusy    = true;
        // Only the form-wide message is reset here; field errors stay until the Invalid case
        // replaces them or the user edits that field.
        FormError = null;
        try
        {
            LedgerResult result = await _accounts.RecordPaymentAsync(new PaymentDraft
            {
                ClientKey  = _clientKey,
                SupplierId = Account.SupplierId,
                AmountText = AmountText,
                Method     = Method?.Value,
                DateText   = DateText,
                Reference  = Reference,
                Note       = Note,
            }).ConfigureAwait(true);

            // A result that matches none of these cases leaves the form as it is.
            switch (result)
            {
                case LedgerResult.Saved:
                    Closed?.Invoke(true);
                    break;
                // Every field error is reassigned, so an error missing from this result is
                // cleared. A note error has no field of its own and shows under reference, and a
                // reference error takes priority over it.
                case LedgerResult.Invalid invalid:
                    AmountError    = invalid.Errors.GetValueOrDefault(PaymentField.Amount);
                    MethodError    = invalid.Errors.GetValueOrDefault(PaymentField.Method);
                    DateError      = invalid.Errors.GetValueOrDefault(PaymentField.Date);
                    ReferenceError = invalid.Errors.GetValueOrDefault(PaymentField.Reference)
                                  ?? invalid.Errors.GetValueOrDefault(PaymentField.Note);
                    break;
                case LedgerResult.Refused refused:
                    FormError = refused.Message;
                    break;
            }
        }
        finally
        {
            // This runs even when the call throws, so Save is enabled again while the exception
            // still propagates.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Cancel has no CanExecute, so it stays available while a save is in progress.
    /// </summary>
    [RelayCommand]
    private void Cancel() => Closed?.Invoke(false);
}
