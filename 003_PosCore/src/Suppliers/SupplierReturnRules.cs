/*
 * Holds the rules for supplier returns. Validate checks the supplier, notes and lines of a draft,
 * calling ValidateLine once per line. It returns either a ready-to-save SupplierReturn, whose
 * claim total is the sum of its line amounts, or a ReturnErrors keyed by field and draft line
 * index. The remaining members supply display text for reasons and statuses, the SR numbering and
 * stock-movement notes, plus an expiry check over a saved return.
 */
using System.Globalization;
using Pos.Core.Billing;
using Pos.Core.Catalog;
using Pos.Core.Sales;

namespace Pos.Core.Suppliers;

public static class SupplierReturnRules
{
    /// <summary>Whole-number upper bound on a line's quantity.</summary>
    public const int MaxQty = 999_999;

    public const int MaxNotes = 500;

    public const int MaxName = 80;      // the returnable's name
    public const int MaxRef = 60;       // the credit note from the supplier

    public const int MaxReason = 200;

    public const string SupplierRequired = "Choose the supplier";
    public const string SupplierInactive = "This supplier is inactive. Make it active in Suppliers first.";
    public const string NoLines = "Add at least one item";
    public const string QtyInvalid = "Whole number, 1 or more";
    public const string ReasonRequired = "Choose a reason";
    public const string NothingToCredit = "The return is worth Rs 0. Enter a return price for at least one item.";
    public const string ReverseReasonRequired = "Say why the return is reversed";
    public const string NotReversible = "Only a saved return can be reversed, once.";
    public const string ValueInvalid = "Rupees, e.g. 335 or 82.50";
    public const string CollectedByRequired = "Enter who collected the goods";
    public const string AmountInvalid = "Enter the amount in rupees";
    public const string CancelReasonRequired = "Say why the return is cancelled";
    public const string StillExpired = "Expired goods can't go back on sale. Write them off instead.";

    /// <summary>Supplier-return number: the bill number form, "SR" prefix to tell them apart.</summary>
    public static string FormatNumber(int counterNumber, long sequence) =>
        "SR" + BillNumbers.Format(counterNumber, sequence);

    public static string TooLong(int max) => $"Use {max} characters or fewer";

    /// <summary>
    /// Any value without its own arm, including Other, reads "Other".
    /// </summary>
    public static string ReasonText(ReturnReason reason) => reason switch
    {
        ReturnReason.Expired => "Expired",
        ReturnReason.NearExpiry => "Near expiry",
        ReturnReason.Damaged => "Damaged",
        ReturnReason.Defective => "Defective",
        ReturnReason.WrongItem => "Wrong item",
        ReturnReason.Recall => "Recall",
        _ => "Other",
    };

    /// <summary>What has been done, once it has been done. Leads with what the supplier is doing -
    /// Held reads "set aside", not "returned": it has not gone.</summary>
    public static string StatusText(SupplierReturn r) => r.Status switch
    {
        SupplierReturnStatus.Draft => "Draft",
        SupplierReturnStatus.Held => r.Decision == SupplierDecision.Replacement
            ? "Awaiting replacement" : "Set aside",
        SupplierReturnStatus.HandedOver => r.Decision == SupplierDecision.Replacement
            ? "Awaiting replacement" : "With supplier",
        SupplierReturnStatus.Cancelled => r.Decision == SupplierDecision.Credit
            ? "Reversed" : "Cancelled",
        _ => r.Decision switch
        {
            SupplierDecision.Credit => "Returned",
            SupplierDecision.Refund => "Refunded",
            SupplierDecision.Replacement => "Replaced",
            _ => r.Outcome == RejectedOutcome.BackOnSale ? "Rejected · back on sale" : "Rejected · written off",
        },
    };

    /// <summary>Turn the form into a saved-shape request. On failure no number, and every error names its field and line.</summary>
    public static (SupplierReturn? Return, ReturnErrors Errors) Validate(
        ReturnDraft draft, Supplier? supplier, string user, int counterId)
    {
        var fields  = new Dictionary<ReturnField, string>();
        var lines   = new Dictionary<int, IReadOnlyDictionary<ReturnLineField, string>>();

        // A missing supplier id and a missing supplier record give the same message; inactivity is
        // checked only once one is present.
        if (draft.SupplierId is null || supplier is null) fields[ReturnField.Supplier] = SupplierRequired;
        else if (!supplier.IsActive)                       fields[ReturnField.Supplier] = SupplierInactive;

        // Whitespace-only notes are saved as null; the length limit applies to the trimmed text.
        string? notes = string.IsNullOrWhiteSpace(draft.Notes) ? null : draft.Notes.Trim();
        if (notes is not null && notes.Length > MaxNotes) fields[ReturnField.Notes] = TooLong(MaxNotes);

        if (draft.Lines.Count == 0) fields[ReturnField.Lines] = NoLines;

        List<SupplierReturnLine> saved = new(draft.Lines.Count);
        for (int i = 0; i < draft.Lines.Count; i++)
        {
            (SupplierReturnLine? line, IReadOnlyDictionary<ReturnLineField, string> e) = ValidateLine(draft.Lines[i]);
            // A failing line is keyed by its draft index and left out of saved, while the loop
            // carries on so every bad line gets reported.
            if (e.Count > 0) { lines[i] = e; continue; }
            // LineNo is 1-based draft position; since any error aborts the save, saved lines
            // always run 1, 2, 3 without gaps.
            line!.LineNo = i + 1;
            saved.Add(line);
        }

        var errors = new ReturnErrors(fields, lines);
        // Any field or line error means no return is built, so nothing is numbered or totalled for
        // a bad draft.
        if (!errors.IsEmpty) return (null, errors);

        // The total is the sum of the rows as they will be saved.
        var result = new SupplierReturn
        {
            Id          = draft.Id ?? 0,
            ClientKey   = draft.ClientKey,
            SupplierId  = supplier!.Id,
            Notes       = notes,
            ClaimTotal  = saved.Sum(l => l.Amount),   // priced lines count; a 0-amount line adds nothing here
            CounterId   = counterId,
            CreatedBy   = user,
            Lines       = saved,
        };
        // errors is empty here, so callers can always read both parts of the tuple.
        return (result, errors);
    }

    /// <summary>One row: quantity first, then value. On a full credit the value should have been
    /// prefilled from the purchase before this runs, so an empty one here is an error.</summary>
    public static (SupplierReturnLine? Line, IReadOnlyDictionary<ReturnLineField, string> Errors) ValidateLine(ReturnLineDraft d)
    {
        var errors = new Dictionary<ReturnLineField, string>();

        // Grouping commas stripped first ("1,000" is a thousand pieces). ASCII digits only,
        // parsed with NumberStyles.None.
        string q = (d.QtyText ?? string.Empty).Trim().Replace(",", string.Empty, StringComparison.Ordinal);
        // The 7-character cap means int.TryParse cannot overflow. The range check then rejects 0
        // and anything above MaxQty: "1,000,000" becomes 1000000, which is out of range.
        int? qty = q.Length > 0 && q.Length <= 7 && q.All(char.IsAsciiDigit)
                   && int.TryParse(q, NumberStyles.None, CultureInfo.InvariantCulture, out int qp)
                   && qp is >= 1 and <= MaxQty ? qp : null;
        if (qty is null) errors[ReturnLineField.Qty] = QtyInvalid;

        decimal? value = null;
        // A null result, such as from empty text, is an error like a bad parse; zero is accepted,
        // so an unpriced line still saves with amount 0.
        if (!ProductRules.TryParseAmount(d.ValueText, 2, out decimal? v)
            || v is null or < 0m or > ProductRules.MaxMoney)
            errors[ReturnLineField.Value] = ValueInvalid;
        else
            value = v;

        // Quantity and value are both checked before returning, so one row can show two errors at
        // once.
        if (errors.Count > 0) return (null, errors);
        return (new SupplierReturnLine
        {
            ProductId  = d.ProductId,
            NameSnapshot = d.Name,
            Qty        = qty!.Value,
            Reason     = d.Reason ?? ReturnReason.Other,
            UnitValue  = value!.Value,
            Amount     = Math.Round(qty.Value * value.Value, 2, MidpointRounding.AwayFromZero),
            ReceiptLineId = d.ReceiptLineId,
            BatchNo    = d.BatchNo,
            ExpiryDate = d.ExpiryDate,
        }, errors);
    }

    /// <summary>True when any line is marked expired or holds goods dated before
    /// <paramref name="today" />. Caller passes local today.</summary>
    public static bool HasExpired(SupplierReturn r, DateOnly today) =>
        r.Lines.Any(l => l.Reason == ReturnReason.Expired
            || (l.ExpiryDate is { } d && d < today));

    /// <summary>Reason text written onto the stock movement behind one line; the return number is the reference.</summary>
    public static string MovementNote(string returnNo, string supplierName, SupplierReturnLine line) =>
        $"{returnNo} · {supplierName} · {ReasonText(line.Reason)}";
}
