/*
 * Validates a supplier goods-received draft and turns it into a receipt. Validate checks the
 * header fields into one error map and runs ValidateLine on each line, keyed by the line's
 * position. It builds a GoodsReceipt only when neither the header nor any line has an error.
 * ValidateLine parses the text inputs through Whole, ProductRules.TryParseAmount and
 * TryParseExpiry, then works out each line's amount and stock pieces. The remaining helpers format
 * receipt numbers, dates, the duplicate-invoice warning, stock-movement notes and quantity texts.
 */
using System.Globalization;
using Pos.Core.Catalog;
using Pos.Core.Sales;

namespace Pos.Core.Suppliers;
public static class GoodsReceiptRules
{
    /// <summary>
    /// MaxQty limits each count field, and it also limits the total pieces of a line (quantity
    /// times pack size).
    /// </summary>
    public const int MaxQty = 999999,
        MaxPackSize = 10000,
        MaxInvoiceNo = 40,
        MaxNotes = 500,
        MaxItemCode = 40,
        MaxReason = 200;
    public const string
        SupplierRequired = "Choose the supplier",
        SupplierInactive = "This supplier is inactive. Make it active in Suppliers first.",
        NoLines = "Scan or search for at least one item",
        QtyInvalid = "Whole number, 1 or more",
        PackInvalid = "Whole number, 1 to 10,000",
        CostInvalid = "Rupees, e.g. 1,250 or 41.50",
        BonusInvalid = "Whole number, or leave empty",
        RejectedTooMany = "More than came in",
        DateInvalid = "Enter a date like 14/11/2026",
        DateFuture = "The invoice date can't be in the future",
        ReasonRequired = "Say why the receipt is being reversed";

    public const string ExpiryRequired = "Enter the expiry date",
        ExpiryInvalid = "Expiry: use dd/mm/yyyy",
        ExpiryPassed = "Already expired: reject it instead";
    public const int MaxBatch = 40;

    public static string TooLong(int max) => $"Use {max} characters or fewer";
    public static string FormatNumber(int counterNumber, long sequence)
        => "G" + BillNumbers.Format(counterNumber, sequence);
    /// <summary>
    /// Math.Max keeps a pack size of zero or less from dividing by zero. For example, a cost of
    /// 1,250 for a pack of 12 is 104.1666…, which rounds to 104.17.
    /// </summary>
    public static decimal CostPerPiece(decimal cost, int packSize)
        => Math.Round(cost / Math.Max(packSize, 1),
            2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Products whose id is in tracked get their expiry and batch checked, and a null set means no
    /// product is tracked. The result is either a receipt with an empty error set, or null with
    /// every error found.
    /// </summary>
    public static (GoodsReceipt? Receipt, ReceiptErrors Errors) Validate(
        ReceiptDraft draft, DateOnly today, Supplier? supplier, string user, int counterId,
        IReadOnlySet<int>? tracked = null, bool requireExpiry = true)
    {
        var fields = new Dictionary<ReceiptField, string>();
        var lineErrors = new Dictionary<int, IReadOnlyDictionary<ReceiptLineField, string>>();
        // Both the draft's id and the looked-up supplier must be present.
        if (draft.SupplierId is null || supplier is null)
            fields[ReceiptField.Supplier] = SupplierRequired;
        else if (!supplier.IsActive)
            fields[ReceiptField.Supplier] = SupplierInactive;
        // Whitespace is collapsed to single spaces, and a blank entry becomes null, so the invoice
        // number is optional.
        var invoiceNo = OneLine(draft.InvoiceNo);
        if (invoiceNo?.Length > MaxInvoiceNo)
            fields[ReceiptField.InvoiceNo] = TooLong(MaxInvoiceNo);
        DateOnly? invoiceDate = null;
        // The invoice date is optional. A parsed date is accepted only if it is not later than the
        // caller's today.
        if (!string.IsNullOrWhiteSpace(draft.InvoiceDateText))
        {
            if (!TryParseDate(draft.InvoiceDateText, out var d))
                fields[ReceiptField.InvoiceDate] = DateInvalid;
            else if (d > today) fields[ReceiptField.InvoiceDate] = DateFuture;
            else invoiceDate = d;
        }
        var notes = string.IsNullOrWhiteSpace(draft.Notes) ? null : draft.Notes.Trim();
        if (notes?.Length > MaxNotes) fields[ReceiptField.Notes] = TooLong(MaxNotes);
        // With no lines the loop below does nothing, so this header error is what blocks the save.
        if (draft.Lines.Count == 0) fields[ReceiptField.Lines] = NoLines;
        var lines = new List<GoodsReceiptLine>();
        for (var i = 0; i < draft.Lines.Count; i++)
        {
            var (line, errors) = ValidateLine(
                draft.Lines[i],
                tracked?.Contains(draft.Lines[i].ProductId) ?? false,
                requireExpiry, today);
            // Errors are keyed by the line's index in the draft. Any line error stops the receipt
            // from being built, so the built lines are always numbered 1 to n with no gaps.
            if (errors.Count > 0) lineErrors[i] = errors;
            else { line!.LineNo = i + 1; lines.Add(line); }
        }
        var e = new ReceiptErrors(fields, lineErrors);
        if (!e.IsEmpty) return (null, e);
        // New receipts get Id 0. The supplier is non-null here, because a missing supplier leaves
        // an error and returns earlier.
        return (new GoodsReceipt
        {
            Id = draft.Id ?? 0, ClientKey = draft.ClientKey,
            SupplierId = supplier!.Id, InvoiceNo = invoiceNo,
            InvoiceDate = invoiceDate, Notes = notes,
            Total = lines.Sum(l => l.Amount), CounterId = counterId,
            CreatedBy = user, Lines = lines,
            ReplacesReturnId = draft.ReplacesReturnId
        }, e);
    }

    public static (GoodsReceiptLine? Line, IReadOnlyDictionary<ReceiptLineField, string> Errors)
        ValidateLine(ReceiptLineDraft d, bool tracksExpiry = false,
        bool requireExpiry = true, DateOnly? today = null)
    {
        var e = new Dictionary<ReceiptLineField, string>();
        DateOnly? expiry = null;
        string? batch = null;
        // Expiry and batch are read only for tracked products; on other lines anything typed there
        // is dropped.
        if (tracksExpiry)
        {
            if (string.IsNullOrWhiteSpace(d.ExpiryText))
            {
                if (requireExpiry) e[ReceiptLineField.Expiry] = ExpiryRequired;
            }
            else if (!TryParseExpiry(d.ExpiryText, out var x) || x.Year > 2100)
                e[ReceiptLineField.Expiry] = ExpiryInvalid;
            else if (today is { } nd && x < nd)
                e[ReceiptLineField.Expiry] = ExpiryPassed;
            else expiry = x;
            batch = OneLine(d.BatchText);
            if (batch?.Length > MaxBatch) e[ReceiptLineField.Batch] = TooLong(MaxBatch);
        }
        var qty = Whole(d.QtyText, 1, MaxQty, true);
        if (qty is null) e[ReceiptLineField.Qty] = QtyInvalid;
        // An empty pack size counts as 1, so single pieces need no entry.
        var pack = string.IsNullOrWhiteSpace(d.PackSizeText)
            ? 1
            : Whole(d.PackSizeText, 1, MaxPackSize, true);
        if (pack is null) e[ReceiptLineField.PackSize] = PackInvalid;
        decimal? cost = null;
        // A missing or unparsable cost is refused, as is one below zero or above 9,999,999. A cost
        // of zero is allowed.
        if (!ProductRules.TryParseAmount(d.CostText, 2, out var parsedCost) || parsedCost is null
            || parsedCost < 0 || parsedCost > ProductRules.MaxMoney)
            e[ReceiptLineField.Cost] = CostInvalid;
        else cost = parsedCost;
        var bonus = string.IsNullOrWhiteSpace(d.BonusText) ? 0 : Whole(d.BonusText, 0, MaxQty, true);
        if (bonus is null) e[ReceiptLineField.Bonus] = BonusInvalid;
        var rejected = string.IsNullOrWhiteSpace(d.RejectedText) ? 0 : Whole(d.RejectedText, 0, MaxQty, true);
        // The sum is done in long, because 999,999 × 10,000 overflows int. For example, 2 packs of
        // 12 plus 1 free gives 25, so 26 rejected fails.
        if (rejected is null) e[ReceiptLineField.Rejected] = BonusInvalid;
        else if (qty is not null && pack is not null && bonus is not null
            && rejected > (long)qty * pack + bonus)
            e[ReceiptLineField.Rejected] = RejectedTooMany;
        var code = OneLine(d.SupplierItemCode);
        if (code?.Length > MaxItemCode)
            e[ReceiptLineField.SupplierItemCode] = TooLong(MaxItemCode);

        // This runs only when both values parsed, so it never replaces QtyInvalid. For example,
        // 200 × 10,000 gives 2,000,000 pieces, which is over the cap.
        if (qty is not null && pack is not null && (long)qty * pack > MaxQty)
            e[ReceiptLineField.Qty] = $"Too many: {qty:N0} × {pack:N0} is over {MaxQty:N0} pieces";
        if (e.Count > 0) return (null, e);
        // Amount is quantity times cost, so cost is per pack. With 3 packs of 12 at 41.50, 1 free
        // and 2 rejected, the amount is 124.50 and StockQty is 3 × 12 + 1 − 2 = 35.
        return (new GoodsReceiptLine
        {
            ProductId = d.ProductId, NameSnapshot = d.Name,
            SupplierItemCode = code!, Qty = qty!.Value, PackSize = pack!.Value,
            Cost = cost!.Value, Bonus = bonus!.Value, Rejected = rejected!.Value,
            Amount = Math.Round(qty.Value * cost!.Value, 2, MidpointRounding.AwayFromZero),
            StockQty = qty.Value * pack.Value + bonus.Value - rejected.Value,
            ExpiryDate = expiry, BatchNo = batch
        }, e);
    }

    /// <summary>
    /// Commas are stripped and only ASCII digits are accepted, so "1,250" gives 1250 while "-5",
    /// "1.5" and "+3" give null. The nine-digit limit keeps the parse within int. A value outside
    /// min to max also gives null.
    /// </summary>
    static int? Whole(string? text, int min, int max, bool required)
    {
        var s = (text ?? string.Empty).Trim().Replace(",", "", StringComparison.Ordinal);
        if (s.Length == 0) return required ? null : 0;
        return s.Length <= 9 && s.All(char.IsAsciiDigit)
            && int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var v)
            && v >= min && v <= max ? v : null;
    }
    /// <summary>
    /// The accepted forms are day-month-year with a slash, hyphen or dot separator and a two- or
    /// four-digit year, or ISO year-month-day. Any year before 2000 is refused.
    /// </summary>
    public static bool TryParseDate(string? text, out DateOnly date)
    {
        var s = (text ?? string.Empty).Trim();
        string[] formats = ["d/M/yyyy", "d-M-yyyy", "d.M.yyyy", "d/M/yy", "d-M-yy", "d.M.yy", "yyyy-M-d"];
        return DateOnly.TryParseExact(s, formats, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out date) && date.Year >= 2000;
    }
    public static string FormatDate(DateOnly date) => date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    // Accept an expiry written as month and year (MM/yy or MM/yyyy) as month end,
    // tolerating a hyphen or dot as the separator.
    public static bool TryParseExpiry(string? text, out DateOnly date)
    {
        // A full day-month-year is tried first, and if it parses it is kept as that exact day.
        if (TryParseDate(text, out date)) return true;
        // Hyphens and dots become slashes, so only the slash formats below are needed.
        var s = (text ?? string.Empty).Trim().Replace('-', '/').Replace('.', '/');
        // Prefixing day 1 lets a month-and-year like "02/2028" parse as 1/02/2028. It then becomes
        // the month end, 29 February 2028.
        if (DateOnly.TryParseExact("1/" + s, new[] { "d/M/yyyy", "d/M/yy" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var month)
            && month.Year >= 2000)
        {
            date = EndOfMonth(month.Year, month.Month);
            return true;
        }
        return false;
    }
    public static DateOnly EndOfMonth(int year, int month)
        => new(year, month, DateTime.DaysInMonth(year, month));

    /// <summary>
    /// The stored time is marked as UTC before conversion, so it displays in this machine's local
    /// time, with the date written in en-US form.
    /// </summary>
    public static string DuplicateInvoiceWarning(
        string supplierName, string invoiceNo, string receiptNo, DateTime receivedUtc)
        => $"Invoice {invoiceNo} from {supplierName} was already received on "
            + $"{DateTime.SpecifyKind(receivedUtc, DateTimeKind.Utc).ToLocalTime().ToString("d MMM yyyy", CultureInfo.GetCultureInfo("en-US"))} "
            + $"({receiptNo}). " + "If this is a different delivery, save anyway.";
    /// <summary>
    /// When there is no invoice number, the invoice segment is left out.
    /// </summary>
    public static string MovementNote(string receiptNo, string supplierName, string? invoiceNo)
        => invoiceNo is null ? receiptNo + " · " + supplierName
            : $"{receiptNo} · {supplierName} · invoice {invoiceNo}";
    /// <summary>
    /// A line reads, for example, "3 × 12 + 1 free − 2 rejected". A pack size of 1 shows only the
    /// count.
    /// </summary>
    public static string QuantityText(GoodsReceiptLine l)
        => (l.PackSize == 1 ? $"{l.Qty:N0}" : $"{l.Qty:N0} × {l.PackSize:N0}")
            + (l.Bonus > 0 ? $" + {l.Bonus:N0} free" : "")
            + (l.Rejected > 0 ? $" − {l.Rejected:N0} rejected" : "");
    /// <summary>
    /// Splitting with a null separator breaks on any whitespace, including tabs and newlines. The
    /// parts are rejoined with single spaces, and an empty result becomes null.
    /// </summary>
    static string? OneLine(string? text)
    {
        var s = string.Join(' ', (text ?? string.Empty).Split(
            (char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return s.Length == 0 ? null : s;
    }
}
/// <summary>
/// These data records hold no logic, and all their values come from their callers.
/// </summary>
public sealed record ReceiptListItem(long Id, string ReceiptNo, ReceiptStatus Status,
    string SupplierName, string? InvoiceNo, DateTime AtUtc,
    int Items, int Pieces, decimal Total, string By);
public sealed record ReceiptDetail(GoodsReceipt Receipt, string SupplierName, string CounterName);
public sealed record CostChange(int ProductId, string Name, decimal? Current, decimal New);
