/*
 * Renders a saved return as plain text for the till printer, from the header lines down to two
 * signature blocks. Every line is sized to the column count that ReceiptText derives from the
 * paper width. Row lays out left/right pairs and Center places headings. Items print in LineNo
 * order, each as a name, then a quantity and amount row, then an indented line with the reason,
 * batch and expiry.
 */
using System.Globalization;
using System.Text;
using Pos.Core.Billing;
using Pos.Core.Catalog;
using Pos.Core.Sales;

namespace Pos.Core.Suppliers;

/// <summary>
/// The return voucher - a delivery slip for goods going the wrong way, so it reuses the till
/// receipt's width and centering rules. Prints from the DB values the caller passes (not the
/// form), so reprinting a saved return reproduces it exactly.
/// </summary>
public static class SupplierReturnNote
{
    public const string BoldLine = "CLAIM VALUE";

    // The receipt spec: en-US formatting, 12-hour time, independent of CurrentCulture.
    private static readonly CultureInfo Display = CultureInfo.GetCultureInfo("en-US");

    public static string Build(
        IReadOnlyList<string> header,
        SupplierReturn r,
        string supplierName,
        DateTimeOffset localTime,
        int paperMm = 80)
    {
        // Every row below is fitted to this width, so a narrower paper shortens names and padding
        // rather than overflowing.
        int width = ReceiptText.Columns(paperMm);
        string rule = new('-', width);
        var sb = new StringBuilder();

        // Blank header entries are skipped, so an unset shop line leaves no empty centered row.
        foreach (string h in header.Where(h => !string.IsNullOrWhiteSpace(h)))
            foreach (string line in ReceiptText.Wrap(h.Trim(), width))
                sb.AppendLine(Center(line, width));
        sb.AppendLine(rule);
        sb.AppendLine(Center("RETURN TO SUPPLIER", width));

        string number = "Return #" + r.ReturnNo;
        string time = localTime.ToString("dd-MM-yyyy h:mm tt", Display);
        // The +1 keeps at least one space between the parts; if that does not fit, number and time
        // go on separate lines.
        if (number.Length + time.Length + 1 <= width)
            sb.AppendLine(Row(number, time, width));
        else
        { sb.AppendLine(number); sb.AppendLine(time); }

        foreach (string line in ReceiptText.Wrap("Supplier: " + supplierName, width)) sb.AppendLine(line);
        string? refText = r.SupplierRef;
        if (refText is { Length: > 0 })
            foreach (string line in ReceiptText.Wrap("Their ref: " + refText, width)) sb.AppendLine(line);

        sb.AppendLine(rule);
        foreach (SupplierReturnLine l in r.Lines.OrderBy(l => l.LineNo))
        {
            foreach (string line in ReceiptText.Wrap(l.NameSnapshot, width)) sb.AppendLine(line);
            // Only the left side can be cut short: with width 32, a 25-character left and a
            // 10-character amount give free = 21, so left is cut to 20 characters plus '…'.
            sb.AppendLine(Row($"  {l.Qty:N0} × " + ProductRules.FormatAmount(l.UnitValue), Money.Format(l.Amount), width));
            string reason = SupplierReturnRules.ReasonText(l.Reason);
            string? batch = l.BatchNo;
            string batchTxt = batch is null ? string.Empty : " · batch " + batch;
            string expiry = l.ExpiryDate is { } ex ? " · exp " + ex.ToString("dd-MM-yyyy", Display) : string.Empty;
            // Wrapped at width - 2 because each piece is then indented by two spaces, so the
            // indented line still fits the width.
            foreach (string line in ReceiptText.Wrap(reason + batchTxt + expiry, width - 2)) sb.AppendLine("  " + line);
        }
        sb.AppendLine(rule);
        sb.AppendLine(Row(BoldLine, "Rs " + Money.Format(r.ClaimTotal), width));
        sb.AppendLine($"Items: {r.Lines.Count} · pieces: {r.Lines.Sum(l => l.Qty):N0}");

        sb.AppendLine(rule);
        foreach (string line in ReceiptText.Wrap("Collected by: " + r.CollectedBy, width)) sb.AppendLine(line);
        sb.AppendLine();
        // "Signature: " is 11 characters, so this fills the width exactly (width 32 gives 21
        // underscores); below width 19 the 8-underscore minimum runs past it.
        sb.AppendLine("Signature: " + new string('_', Math.Max(8, width - 11)));
        sb.AppendLine();
        // Falls back to SetAsideBy when nobody is recorded as handing the goods over.
        foreach (string line in ReceiptText.Wrap("Handed over by: " + (r.HandedOverBy ?? r.SetAsideBy), width)) sb.AppendLine(line);
        sb.AppendLine();
        sb.AppendLine("Signature: " + new string('_', Math.Max(8, width - 11)));
        return sb.ToString();
    }

    private static string Center(string text, int width) =>
        text.Length >= width ? text : new string(' ', (width - text.Length) / 2) + text;

    private static string Row(string left, string right, int width)
    {
        int free = width - right.Length - 1;
        // If free is 1 or less the left text is dropped entirely; Math.Max below still keeps one
        // space before the right text.
        if (left.Length > free) left = free > 1 ? left[..(free - 1)] + '…' : string.Empty;
        return left + new string(' ', Math.Max(1, width - left.Length - right.Length)) + right;
    }
}
