/*
 * Holds one payment row of a split bill: the typed amount and reference, the amount parsed from
 * that text, and the draft the sale records. Each edit to the amount text calls back to the owner,
 * which can then recompute totals across all rows.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pos.Core.Billing;
using Pos.Core.Suppliers;

namespace Pos.Presentation.Billing;

/// <summary>
/// One way the customer is paying in a bill that mixes several payment
/// modes: the amount and the reference typed for it. The owner is told
/// whenever the amount changes.
/// </summary>
public sealed partial class BillPaymentViewModel : ObservableObject
{
    /// <summary>
    /// The owner's callback. It is run after every amount edit so the owner can add the rows up
    /// again.
    /// </summary>
    private readonly Action _changed;

    public BillPaymentViewModel(PaymentMethod method, string amountText, Action changed)
    {
        _changed = changed;
        Method = method;
        // This sets the backing field rather than the property, so building a row does not call
        // the owner back.
        _amountText = amountText;
        _referenceText = string.Empty;
    }

    /// <summary>Which way the receipt records this payment.</summary>
    public PaymentMethod Method { get; }

    /// <summary>How the receipt names it — "Cash", "Card", and so on.</summary>
    public string Name => PaymentModes.Name(Method);

    /// <summary>The amount actually taken from this method, in rupees.</summary>
    /// <remarks>Zero when the typed text is not a positive amount.</remarks>
    public decimal Amount =>
        Money.TryParseRupees(AmountText, out var value) && value > 0 ? value : 0;

    /// <summary>The amount being typed.</summary>
    [ObservableProperty]
    private string _amountText;

    [ObservableProperty]
    private string _referenceText;

    /// <summary>
    /// Only amount edits notify the owner, because the reference text plays no part in Amount.
    /// </summary>
    partial void OnAmountTextChanged(string value) => _changed();

    /// <summary>This row as the sale records it.</summary>
    public SalePaymentDraft ToDraft() => new(Method, AmountText, ReferenceText);
}
