/*
 * Lays out a saved return as fixed-width receipt text. It prints the centred shop header, then the
 * title, the return number with the local time, and the bill it refunds. Each line gets a wrapped
 * name and a quantity row, followed by the total, any reason and the cashier. The width comes from
 * ReceiptText.Columns for the paper size, and Row and Center fit two-column and centred lines to
 * it.
 */
using System.Globalization;
using System.Text;
using Pos.Core.Billing;

namespace Pos.Core.Sales;

/// <summary>
/// A return's receipt as printable text — pure, so the layout is decidable without a
/// printer in the loop.
///
/// A paper refund is headed "RETURN" and totalled as "REFUND"; an exchange is headed
/// "RETURN (EXCHANGE)" and totalled as "CREDIT". Lines that were not restocked are marked
/// as damaged.
/// </summary>
public static class ReturnReceiptText
{
    /// <summary>
    /// Fixed en-US formatting keeps dates and quantities the same under any culture the till runs
    /// in.
    /// </summary>
    private static readonly CultureInfo Display = CultureInfo.GetCultureInfo("en-US");

    public static string Build(IReadOnlyList<string> header, SaleReturn ret,
                               DateTimeOffset localTime, int paperMm = 80)
    {
        var width = ReceiptText.Columns(paperMm);
        var rule = new string('-', width);
        var sb = new StringBuilder();

        // Blank header lines are dropped; the others are trimmed, wrapped, then centred.
        foreach (var line in header.Where(h => !string.IsNullOrWhiteSpace(h)))
            foreach (var wrapped in ReceiptText.Wrap(line.Trim(), width))
                sb.AppendLine(Center(wrapped, width));

        sb.AppendLine(rule);
        sb.AppendLine(Center(ret.ExchangeSaleId is null ? "RETURN" : "RETURN (EXCHANGE)", width));
        sb.AppendLine(Row($"Return #{ret.ReturnNo}",
                          localTime.ToString("dd-MM-yyyy h:mm tt", Display), width));
        sb.AppendLine($"For bill #{ret.BillNo}");
        sb.AppendLine(rule);

        foreach (var line in ret.Lines)
        {
            foreach (var wrapped in ReceiptText.Wrap(line.NameSnapshot, width))
                sb.AppendLine(wrapped);
            // Quantity shows at most three decimals, so 1.500 prints as 1.5; a line that was not
            // restocked gets the damaged mark.
            sb.AppendLine(Row($"  {line.Qty.ToString("0.###", Display)} × {Money.Format(line.UnitRefund)}"
                              + (line.Restocked ? string.Empty : " (damaged)"),
                              Money.Format(line.Amount), width));
        }

        sb.AppendLine(rule);
        sb.AppendLine(Row(ret.ExchangeSaleId is null ? "REFUND" : "CREDIT",
                          "Rs " + Money.Format(ret.RefundTotal), width));
        if (!string.IsNullOrWhiteSpace(ret.Reason))
            foreach (var wrapped in ReceiptText.Wrap($"Reason: {ret.Reason}", width))
                sb.AppendLine(wrapped);

        sb.AppendLine(rule);
        foreach (var who in ReceiptText.Wrap($"Cashier: {ret.Cashier}", width))
            sb.AppendLine(Center(who, width));

        return sb.ToString();
    }

    private static string Row(string left, string right, int width)
    {
        // Room leaves at least one space before the right text: with width 32 and an 8-character
        // right text, room is 23, so a 30-character left becomes 22 characters plus an ellipsis.
        var room = width - right.Length - 1;
        if (left.Length > room)
            left = room > 1 ? left[..(room - 1)] + "…" : string.Empty;
        return left + new string(' ', Math.Max(1, width - left.Length - right.Length)) + right;
    }

    private static string Center(string text, int width)
        => text.Length < width ? new string(' ', (width - text.Length) / 2) + text : text;
}
