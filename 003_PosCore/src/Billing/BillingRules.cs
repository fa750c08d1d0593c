using Pos.Core.Suppliers;

namespace Pos.Core.Billing;

/// <summary>
/// Checks a sale's typed discount, non-cash payments and cash against the subtotal and any credit.
/// It returns one error per field, or an empty dictionary when the sale can go through. The
/// discount is checked first, then payments against what remains after discount and credit, then
/// cash against what remains after payments. A bad discount suppresses the comparisons that depend
/// on it, and a bad payment stops validation before cash. Every amount is read through
/// Money.TryParseRupees, so all share its whole-rupee format and cap.
/// </summary>
public static class BillingRules
{
    public const string BillEmpty = "Scan or add an item first";
    public const string DiscountInvalid = "Enter the discount in whole rupees";
    public const string DiscountTooHigh = "Discount can't be more than the subtotal";
    public const string DiscountNotAllowed = "Discounts are switched off in Settings";
    public const string CashMissing = "Enter the cash received";
    public const string CashInvalid = "Enter the cash in whole rupees, for example 12,000";
    public const string PaymentInvalid = "Enter each payment in whole rupees, for example 2,500";
    public const string PaymentTooMuch = "JazzCash, Easypaisa and bank can't be more than the amount due";
    public const string ReferenceTooLong = "A reference can be up to 40 characters";
    public const int MaxReference = 40;

    /// <summary>The methods a sale can be paid with.</summary>
    public static readonly IReadOnlyList<PaymentMethod> SaleMethods =
    [
        PaymentMethod.Cash,
        PaymentMethod.JazzCash,
        PaymentMethod.Easypaisa,
        PaymentMethod.Bank
    ];

    /// <summary>How far short the cash is. Cash received is optional, but once something is keyed the remainder has to balance against what's left after credit and non-cash payment.</summary>
    public static string CashShort(decimal shortBy) => "Cash is Rs " + Money.Format(shortBy) + " short of the total";

    /// <summary>Reads typed non-cash payment lines.</summary>
    /// <remarks>Discount text is optional and may be blank. Payment amounts are a different contract – a typed payment that can't be read is <see cref="PaymentInvalid"/>, it isn't "no payment", so the two use separate readers rather than a shared one that leaves callers to guess why it failed.</remarks>
    public static bool TryReadPayments(IReadOnlyList<SalePaymentDraft> payments, out decimal total)
    {
        total = 0m;
        // A null list counts as no payments and a total of zero.
        foreach (var payment in payments ?? [])
        {
            // A zero amount is refused like unreadable text, since a payment line must carry
            // money.
            if (!Money.TryParseRupees(payment.AmountText, out var amount) || amount <= 0) return false;
            total += amount;
        }
        return true;
    }

    public static bool TryReadDiscount(string? text, out decimal discount)
    {
        discount = 0m;
        // Blank text leaves the discount at zero and succeeds; otherwise the parse result decides.
        return string.IsNullOrWhiteSpace(text) || Money.TryParseRupees(text, out discount);
    }

    /// <param name="discountText">Optional and may be blank. Every other amount is required and will <b>not</b> send an empty field – so "leave it blank for zero" applies to the discount and to nothing else.</param>
    public static IReadOnlyDictionary<BillingField, string> Validate(decimal subtotal, bool hasLines, string? discountText, string? cashText, bool discountAllowed = true, decimal credit = 0m, IReadOnlyList<SalePaymentDraft>? payments = null)
    {
        var errors = new Dictionary<BillingField, string>();

        if (!hasLines)
        {
            // Fail before payment checks. "Cash is Rs 0 short" on an empty cart is
            // an internal state, not a cashier mistake.
            errors[BillingField.Bill] = BillEmpty;
            return errors;
        }

        if (!TryReadDiscount(discountText, out var discount)) errors[BillingField.Discount] = DiscountInvalid;
        else if (discount > 0 && !discountAllowed) errors[BillingField.Discount] = DiscountNotAllowed; // a switch off in Settings, checked here so a hand-built ViewModel can't slip one through
        else if (discount > subtotal) errors[BillingField.Discount] = DiscountTooHigh;

        // Example: a subtotal of 1,000, a discount of 100 and no credit leave 900 for payments and
        // cash.
        var remaining = subtotal - discount - credit;
        // Non-cash payments may reach the remainder, floored at zero, but not pass it. With 900
        // remaining, a JazzCash 500 passes and a bank 1,000 does not. The check is skipped when
        // the discount is wrong, since the remainder would be wrong too.
        if (!TryReadPayments(payments, out var paid)) errors[BillingField.Payment] = PaymentInvalid;
        else if ((payments ?? []).Any(p => (p.Reference?.Trim().Length ?? 0) > MaxReference)) errors[BillingField.Payment] = ReferenceTooLong;
        else if (!errors.ContainsKey(BillingField.Discount) && paid > 0 && paid > Math.Max(0m, remaining)) errors[BillingField.Payment] = PaymentTooMuch;

        // What's left after credit and any non-cash payment is the only amount real cash can close.
        var due = remaining - paid;
        // Credit or any non-cash payment marks the sale as one where cash may be left blank.
        var nonCashSale = credit > 0 || paid > 0;

        if (errors.ContainsKey(BillingField.Payment)) return errors; // don't demand cash against an amount that didn't materialise

        if (string.IsNullOrWhiteSpace(cashText))
        {
            // A bill settled as credit or non-cash may be left without typing any cash at all.
            // But once real cash is the only thing finishing a bill,
            // a blank field really would be zero received.
            if (nonCashSale && (due <= 0 || errors.ContainsKey(BillingField.Discount))) return errors;
            // Continuing the example, a 500 JazzCash payment with blank cash yields "Cash is Rs
            // 400 short of the total"; with no credit or payment, blank cash is simply missing.
            errors[BillingField.Cash] = nonCashSale ? CashShort(due) : CashMissing;
            return errors;
        }

        // Typed cash must be readable even when it isn't needed. It is compared with the amount
        // due only when the discount was valid, and paying more is allowed, for example 500
        // against 400 due.
        if (!Money.TryParseRupees(cashText, out var received)) errors[BillingField.Cash] = CashInvalid;
        else if (!errors.ContainsKey(BillingField.Discount) && received < due)
            errors[BillingField.Cash] = CashShort(due - received);

        return errors;
    }
}
