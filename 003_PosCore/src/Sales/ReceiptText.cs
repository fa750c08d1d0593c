/*
 * Turns a recorded sale into fixed-width receipt lines for a paper of 32 or 48 characters. Lines
 * builds the plain layout, or hands off to BorderedLines, which frames each section with Box. Both
 * assemble their sections in order from ItemTable, Totals and PaymentTable, using the shared
 * helpers Wrap, Fit, Center, Field and Split. Section builders emit a private Divider marker that
 * the caller later swaps for a dashed rule or a frame joint. Build flattens the same list into one
 * string.
 */
using Pos.Core.Billing;
using Pos.Core.Settings;
using Pos.Core.Suppliers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace Pos.Core.Sales;

/// <summary>
/// Lays a sale out as text, so the desktop window, the printer and the receipt
/// tests all show exactly the same thing, a column per character.
/// </summary>
public static class ReceiptText
{
    /// <summary>
    /// Whether a line is part of the bordered box. The dotted divider lines are
    /// not; they meet the frame instead.
    /// </summary>
    public static bool IsBoxLine(string text) => text.Length > 0 && BoxCharacters.Contains(text[0]);
    /// <summary>
    /// A fixed culture keeps dates, the AM/PM marker and quantity separators the same on every
    /// till, whatever the machine's own culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Display = System.Globalization.CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// A marker line, not printable text: Lines replaces it with the dashed rule after
    /// PaymentTable, and Box replaces it with a tee joint across the frame.
    /// </summary>
    private const string Divider = "\x01";

    /// <summary>
    /// The box-drawing characters of the bordered layout: the frame, the tee
    /// joints that carry the dotted divider lines onto it, and the frame closing
    /// the build sticker.
    /// </summary>
    public const string BoxCharacters = "┌┐└┘├┤─│";

    /// <summary>
    /// The space the receipt paper is too narrow for, held so a grammage is
    /// never separated from its drink.
    /// </summary>
    private const char NoBreak = '\u00a0';

    /// <summary>
    /// The characters one line of a paper of the given width holds.
    /// </summary>
    public static int Columns(int paperMm) => paperMm == 58 ? 32 : 48;

    /// <summary>
    /// Lays a sale out as a block of text: the shop's two header lines, the
    /// sale, the items, and the thank you at the bottom.
    /// <para>
    /// <paramref name="footer"/> overrides the default thank you, so a site can
    /// set its own farewell.
    /// </para>
    /// </summary>
    public static string Build(
        IReadOnlyList<string> header,
        Sale sale,
        DateTimeOffset localTime,
        int paperMm = 80,
        IReadOnlyList<string>? footer = null,
        ReceiptLogo? logo = null,
        bool borders = false)
    {
        // The full column count is used here to centre title and barcode lines, even though titles
        // were wrapped at half that width.
        var columns = Columns(paperMm);
        var text = new StringBuilder();
        // Logo entries are skipped because they have no character form in the text output.
        foreach (var line in Lines(header, sale, localTime, paperMm, footer, logo, borders))
        {
            if (line.Kind != ReceiptLineKind.Logo)
            {
                // Text lines arrive already padded and are kept as they are; other kinds are
                // trimmed and centred. On 48 columns, a 7-character title gets (48-7)/2 = 20
                // leading spaces.
                text.AppendLine(line.Kind == ReceiptLineKind.Text ? line.Text : Center(line.Text.Trim(), columns));
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// The same layout as <see cref="Build"/>, one entry per printed line, so a
    /// renderer that is given styled text rather than characters can emphasise
    /// the lines that must stand out.
    /// </summary>
    public static IReadOnlyList<ReceiptLine> Lines(
        IReadOnlyList<string> header,
        Sale sale,
        DateTimeOffset localTime,
        int paperMm = 80,
        IReadOnlyList<string>? footer = null,
        ReceiptLogo? logo = null,
        bool borders = false)
    {
        if (borders)
        {
            // The framed layout is built separately and returned whole; none of the plain steps
            // below run for it.
            return BorderedLines(header, sale, localTime, paperMm, footer, logo);
        }

        var width = Columns(paperMm);
        var rule = new string('-', width);
        var lines = new List<ReceiptLine>();
        if (logo is not null)
        {
            lines.Add(ReceiptLine.ForLogo(logo));
        }

        // Blank header entries are dropped and the rest are trimmed, so the first surviving entry
        // is always the one typeset as the title, however many blanks precede it.
        var shopLines = header.Where(h => !string.IsNullOrWhiteSpace(h)).Select(h => h.Trim()).ToList();
        if (shopLines.Count > 0)
        {
            // The shop name is typeset in its own mode, taller and wider than
            // what follows it, so it stands apart without being any larger than
            // another printer, with a different character density, can hold.
            lines.AddRange(Wrap(shopLines[0], width / 2).Select(part => new ReceiptLine(part, true, ReceiptLineKind.Title, null)));
            foreach (var line in shopLines.Skip(1))
            {
                // Every header line after the name is wrapped at the full width and each piece is
                // centred on its own.
                lines.AddRange(Wrap(line, width).Select(part => Plain(Center(part, width))));
            }
        }

        lines.Add(Plain(string.Empty));
        // The bill number is the only bold line in this block; the time below prints as
        // day-month-year with a 12-hour clock.
        lines.Add(new ReceiptLine(Center($"Bill #{sale.BillNo}", width), true, ReceiptLineKind.Text, null));
        lines.Add(Plain(Center(localTime.ToString("dd-MM-yyyy h:mm tt", Display), width)));
        lines.Add(Plain(string.Empty));
        // Field pads the label to 12 characters and adds " : ", so values start in column 15 and
        // wrapped continuations are indented to match.
        lines.AddRange(Field("Cashier", sale.Cashier, width).Select(Plain));
        lines.AddRange(Field("Payment mode", PaymentMode(sale), width).Select(Plain));
        lines.Add(Plain(rule));
        lines.AddRange(ItemTable(sale, width));
        lines.Add(Plain(rule));
        lines.AddRange(Totals(sale, width));
        lines.Add(Plain(rule));
        // Someone who paid part in cash and part by card needs both difference
        // lines settled, so the split is printed, not just the total taken.
        if (sale.OtherPaid > 0)
        {
            // PaymentTable's Divider markers become the same dashed rule used between the other
            // sections. This split is printed only when something other than cash was taken.
            lines.AddRange(PaymentTable(sale, width).Select(l => l.Text == Divider ? Plain(rule) : l));
            lines.Add(Plain(rule));
        }

        // The barcode entry carries the bill number as its text. Build prints it as a centred
        // line, and a renderer of styled lines can draw it as a code.
        lines.Add(new ReceiptLine(sale.BillNo, false, ReceiptLineKind.Barcode, null));
        // Only a null footer falls back to the default thank-you. An empty list prints no footer
        // at all, and blank entries are skipped.
        foreach (var line in (footer ?? Footer).Where(l => !string.IsNullOrWhiteSpace(l)))
        {
            lines.AddRange(Wrap(line, width).Select(part => Plain(Center(part, width))));
        }

        return lines;
    }

    /// <summary>
    /// The thank you at the bottom of every receipt.
    /// </summary>
    public static readonly IReadOnlyList<string> Footer =
    [
        "Thank you for shopping with us!",
        "Keep this receipt for returns.",
    ];

    /// <summary>
    /// How the sale was paid, for the receipt. A sale with several means as its
    /// individual parts first, so the split behind the total is always on it.
    /// </summary>
    public static string PaymentMode(Sale sale) =>
        PaymentMode(
            sale.Payments.OrderBy(p => p.LineNo).Select(p => p.Method).ToList(),
            sale.ReturnCredit,
            sale.CashReceived);

    /// <summary>
    /// The description of a bill's payment, separate from the sale itself so a
    /// reprinted bill, read back as rows rather than as a recorded payment, is
    /// worded exactly as the original was.
    /// </summary>
    public static string PaymentMode(IReadOnlyList<PaymentMethod> methods, decimal returnCredit, decimal cashReceived)
    {
        // Distinct keeps the first-seen order, which follows LineNo. Two payments made by the same
        // method therefore name it once, in the place of the first one.
        if (methods.Count > 0)
        {
            var modes = methods.Select(Billing.PaymentModes.Name).Distinct().ToList();
            // Return credit is always named last, after the recorded methods.
            return string.Join(" + ", returnCredit > 0 ? [.. modes, "return credit"] : modes);
        }

        // With no recorded payment the sale is taken to be cash. Credit alone reads "Return
        // credit", and credit alongside received cash reads "Cash + return credit".
        return returnCredit > 0
            ? cashReceived > 0 ? "Cash + return credit" : "Return credit"
            : "Cash";
    }

    private static IEnumerable<ReceiptLine> Totals(Sale sale, int width)
    {
        var rows = TotalRows(sale);
        // The money column is at least min(10, width/3) wide, which is 10 on both papers, and
        // widens to fit the longest value. The "Rs " prefix on Payable often makes that value the
        // widest.
        var valueWidth = Math.Max(Math.Min(10, width / 3), rows.Max(t => t.value.Length));
        foreach (var (label, value, strong) in rows)
        {
            // Right-align against the fixed money column, so the figures stay in
            // a clean column regardless of the paper width.
            yield return new ReceiptLine(Fit(label.PadLeft(width - valueWidth - 2) + "  " + value.PadLeft(valueWidth), width), strong, ReceiptLineKind.Text, null);
        }
    }

    /// <summary>The summary rows: how much was bought, what was due, and what was taken.</summary>
    private static List<(string label, string value, bool strong)> TotalRows(Sale sale)
    {
        var rows = new List<(string label, string value, bool strong)>
        {
            ("Total:", Money.Format(sale.Subtotal), false),
            ("Discount:", Money.Format(sale.Discount), false),
        };
        if (sale.ReturnCredit > 0)
        {
            rows.Add(("Return credit:", Money.Format(sale.ReturnCredit), false));
        }

        // Payable is clamped at zero, so return credit larger than the bill never prints a
        // negative amount due.
        rows.Add(("Payable:", "Rs " + Money.Format(Math.Max(0m, sale.Total - sale.ReturnCredit)), true));
        // Received adds cash and every other means of payment together, and Change is taken as
        // recorded on the sale.
        rows.Add(("Received:", Money.Format(sale.CashReceived + sale.OtherPaid), false));
        rows.Add(("Change:", Money.Format(sale.Change), false));
        return rows;
    }

    private static IEnumerable<ReceiptLine> PaymentTable(Sale sale, int width)
    {
        // A sale takes any number of ways at once, so the mix is what was
        // recorded, split by split, not worked out again from the totals.
        List<(string name, decimal amount, string? reference)> rows = sale.Payments.Count == 0
            ? new List<(string name, decimal amount, string? reference)>
              {
                  // A sale with no recorded payment was taken in cash.
                  ("Cash", Math.Max(0m, sale.Total - sale.ReturnCredit), null),
              }
            : sale.Payments.OrderBy(p => p.LineNo).Select(p => (PaymentModes.Name(p.Method), p.Amount, p.Reference)).ToList();

        // The heading and column titles are bold, and each is followed by a Divider marker for the
        // caller to draw.
        yield return new ReceiptLine(Center("MODE OF PAYMENT", width), true, ReceiptLineKind.Text, null);
        yield return Plain(Divider);
        yield return new ReceiptLine(Split("MOP", "Amount", width), true, ReceiptLineKind.Text, null);
        yield return Plain(Divider);
        foreach (var (name, amount, reference) in rows)
        {
            yield return Plain(Split(name.ToUpperInvariant(), Money.Format(amount), width));
            // A card or wallet carries the reference the terminal gave, so a
            // till checking it lines this bill up against the record kept there.
            if (!string.IsNullOrEmpty(reference))
            {
                // The terminal reference is prefixed with "TID", broken and wrapped to two less
                // than the width, and indented two spaces under its row so it never runs into the
                // amount column.
                foreach (var part in Wrap(BreakLongWords($"TID {reference}", width - 2), width - 2))
                {
                    yield return Plain($"  {part}");
                }
            }
        }

        yield return Plain(Divider);
        // The total is the sum of the printed rows, not sale.Total, so it always agrees with the
        // split shown above it.
        yield return new ReceiptLine(Split("Total :-", Money.Format(rows.Sum(r => r.amount)), width), true, ReceiptLineKind.Text, null);
    }

    /// <summary>
    /// The right-hand text stays whole and the left is fitted to leave at least one space. With
    /// width 48 and an 8-character amount, the left part is cut to 39 and padded to 40.
    /// </summary>
    private static string Split(string left, string right, int width) =>
        Fit(left, Math.Max(1, width - right.Length - 1)).PadRight(width - right.Length) + right;

    /// <summary>
    /// The bordered layout: the same receipt, set off by a single-line frame,
    /// with the item table given a band of its own, so the columns header and
    /// the items do not run together.
    /// </summary>
    private static IReadOnlyList<ReceiptLine> BorderedLines(
        IReadOnlyList<string> header,
        Sale sale,
        DateTimeOffset localTime,
        int paperMm,
        IReadOnlyList<string>? footer,
        ReceiptLogo? logo)
    {
        var width = Columns(paperMm);
        // On 80 mm paper the content inside the frame is 44 characters wide; on 58 mm it is 28.
        var inner = width - 4; // the two frame characters and a space each side

        var lines = new List<ReceiptLine>();
        if (logo is not null)
        {
            lines.Add(ReceiptLine.ForLogo(logo));
        }

        // The shop's own header is outside the frame, so it keeps the full
        // width rather than being squeezed into the narrower framed columns.
        var shopLines = header.Where(h => !string.IsNullOrWhiteSpace(h)).Select(h => h.Trim()).ToList();
        if (shopLines.Count > 0)
        {
            lines.AddRange(Wrap(shopLines[0], width / 2).Select(part => new ReceiptLine(part, true, ReceiptLineKind.Title, null)));
            foreach (var line in shopLines.Skip(1))
            {
                lines.AddRange(Wrap(line, width).Select(part => Plain(Center(part, width))));
            }
        }

        // The bill number, the time, a joint and then the cashier and payment fields share one
        // frame, all laid out to the inner width.
        var top = new List<ReceiptLine>
        {
            // Centered, like the shop's own header: another printer may show
            // fewer characters than this one, and left-alignment then leaves
            // the line nearly as far inside the right edge as it is out of the
            // left.
            new ReceiptLine(Center($"Bill #{sale.BillNo}", inner), true, ReceiptLineKind.Text, null),
            Plain(Center(localTime.ToString("dd-MM-yyyy h:mm tt", Display), inner)),
            Plain(Divider),
        };
        top.AddRange(Field("Cashier", sale.Cashier, inner).Select(Plain));
        top.AddRange(Field("Payment mode", PaymentMode(sale), inner).Select(Plain));
        lines.Add(Plain(string.Empty));
        lines.AddRange(Box(top, width));

        // The table is framed on its own below its columns header, so the
        // header and the first item do not run together.
        var items = ItemTable(sale, inner).ToList();
        // ItemTable always yields its heading first. In the stacked layout the heading is two bold
        // lines, and item lines are never bold, so a bold second line means it also belongs above
        // the joint.
        var table = new List<ReceiptLine> { items[0] };
        var start = 1;
        if (items.Count > 1 && items[1].Bold)
        {
            table.Add(items[1]);
            start = 2;
        }

        // A joint below the columns header, and a dashed rule in place of each
        // blank line between the items.
        table.Add(Plain(Divider));
        // Blank separators between items would show as empty framed rows, so each one becomes a
        // dashed rule the full inner width.
        table.AddRange(items.Skip(start).Select(l => l.Text.Length == 0 ? Plain(new string('-', inner)) : l));
        lines.AddRange(Box(table, width));
        lines.AddRange(Box(Totals(sale, inner), width));
        // The payment box appears whenever any split was recorded or something was payable; a sale
        // fully covered by credit with no recorded payment has none.
        if (sale.Payments.Count > 0 || sale.Total - sale.ReturnCredit > 0)
        {
            lines.AddRange(Box(PaymentTable(sale, inner), width));
        }

        lines.Add(Plain(string.Empty));
        lines.Add(new ReceiptLine(sale.BillNo, false, ReceiptLineKind.Barcode, null));
        // The footer is left outside the frame like the shop's own header.
        foreach (var line in (footer ?? Footer).Where(l => !string.IsNullOrWhiteSpace(l)))
        {
            lines.AddRange(Wrap(line, width).Select(part => Plain(Center(part, width))));
        }

        return lines;
    }

    /// <summary>
    /// Wraps content in a single-line frame. The dotted rule is drawn as a
    /// joint, entered from the frame and back out, and the bottom stands alone.
    /// </summary>
    private static IEnumerable<ReceiptLine> Box(IEnumerable<ReceiptLine> content, int width)
    {
        // Frame lines are a corner, width-2 dashes and a corner. Content lines are a bar, a space,
        // the inner text, a space and a bar, so both come to exactly the width.
        var inner = width - 4;
        yield return Plain("┌" + new string('─', width - 2) + "┐");
        foreach (var line in content)
        {
            // A record copy is used so bold and the line kind survive framing; overlong text is
            // trimmed with an ellipsis before padding.
            yield return line.Text == Divider
                ? Plain("├" + new string('─', width - 2) + "┤")
                : line with { Text = "│ " + Fit(line.Text, inner).PadRight(inner) + " │" };
        }

        yield return Plain("└" + new string('─', width - 2) + "┘");
    }

    /// <summary>
    /// The item table: a columns header, then each item's description beside
    /// its price, quantity and total, with a line for each pack size under it.
    /// </summary>
    private static IEnumerable<ReceiptLine> ItemTable(Sale sale, int width)
    {
        // The number of parsed pack rows picks the shape of each item: one pack, several sizes, or
        // neither.
        var items = sale.Lines.Select(l =>
        {
            // The number stays beside the grams through a wrap, so the line
            // cannot break before it.
            var name = ReceiptText.KeepUnits(l.NameSnapshot.Trim());
            var rows = PackRows.Parse(l.PackRows);
            if (rows.Count == 1)
            {
                // One pack is one line of its own: the unit and the quantity
                // both ride on it, however many packs there are.
                return new Item(name, rows[0].Name, Money.Format(rows[0].Price), Qty(rows[0].Count), Money.Format(l.Amount), [], null);
            }

            if (rows.Count > 1)
            {
                // A head-line names the product, and one line follows for each
                // size of it, two in from the left: the size, its price, how
                // many and the line's money.
                return new Item(name, rows[^1].Name, null, null, Money.Format(l.Amount), rows.Select(r => new SizeRow(r.Name, Money.Format(r.Price), Qty(r.Count), Money.Format(r.Total))).ToList(), null);
            }

            // A legacy pack note is the recorded words, printed beside the
            // line's money; a line with neither shows its price and quantity.
            var note = l.PackText;
            // A line with no pack rows shows its unit price and quantity, unless it has a legacy
            // note, which replaces both.
            return note is null
                ? new Item(name, null, Money.Format(l.UnitPrice), Qty(l.Qty), Money.Format(l.Amount), [], null)
                : new Item(name, null, null, null, Money.Format(l.Amount), [], note);
        }).ToList();

        // The widest price, quantity and total set the columns, so they carry
        // the same width through the whole table. The description gets what
        // is left.
        var gap = width >= 48 ? 2 : 1;
        // Every figure the table will print, from item head-lines and size rows alike, is
        // collected here so each column can be sized once for the whole table.
        var column = items
            .Where(i => i.Price is not null)
            .Select(i => (i.Price!, i.Qty!, i.Total))
            .Concat(items.SelectMany(i => i.Sizes).Select(z => (z.Price, z.Qty, z.Total)))
            .ToList();
        // The item number column fits the largest number. Twelve items give a width of 2 and a
        // lead of 5, with " - " after the number.
        var numW = items.Count.ToString(ReceiptText.Display).Length;
        var lead = numW + 3;
        // Each column is at least as wide as its title, so an empty sale still lines up under the
        // heading.
        var priceW = Math.Max("Price".Length, column.DefaultIfEmpty((string.Empty, string.Empty, string.Empty)).Max(c => c.Item1.Length));
        var qtyW = Math.Max("Qty".Length, column.DefaultIfEmpty((string.Empty, string.Empty, string.Empty)).Max(c => c.Item2.Length));
        // Item totals count as well, because legacy and multi-size items print their total without
        // a price.
        var totalW = Math.Max("Total".Length, column.Select(c => c.Item3.Length).Concat(items.Select(i => i.Total.Length)).DefaultIfEmpty(0).Max());

        // Example on 48 columns with 3 items, price 6, quantity 3 and total 8: the description
        // gets 48-4-6-3-8-6 = 21, so the figures sit beside it. On 32 columns with a gap of 1 the
        // result is 8, so the layout stacks.
        var room = width - lead - priceW - qtyW - totalW - 3 * gap;
        var stacked = room < 10;
        var textW = stacked ? width - lead : room;

        // The three figures are right-aligned in their columns and separated by the gap.
        string Cells(string price, string qty, string total) =>
            price.PadLeft(priceW) + new string(' ', gap) + qty.PadLeft(qtyW) + new string(' ', gap) + total.PadLeft(totalW);

        // The number, or blanks, fills the lead, and the description is padded so the figures end
        // at the right edge. The description alone is cut with an ellipsis when it is too long.
        string Cell(string number, string desc, string numbers) =>
            Fit((number.Length == 0 ? string.Empty : number.PadLeft(numW) + " - ").PadRight(lead) + desc.PadRight(width - lead - numbers.Length), width - numbers.Length) + numbers;

        // A quantity carries no more precision than it needs, up to three
        // decimals: fifty pieces print as "50", not "50.000".
        static string Qty(decimal qty) => qty.ToString("#,0.###", Display);

        if (stacked)
        {
            // When stacked, the heading is split into two bold lines: number and description
            // first, then the figure titles right-aligned beneath.
            yield return new ReceiptLine(Fit("#".PadRight(lead) + "Description", width), true, ReceiptLineKind.Text, null);
            yield return new ReceiptLine(Cells("Price", "Qty", "Total").PadLeft(width), true, ReceiptLineKind.Text, null);
        }
        else
        {
            var heading = Cells("Price", "Qty", "Total");
            // Side by side, the figure titles close the heading line so they sit over their
            // columns.
            yield return new ReceiptLine(Fit("#".PadRight(lead) + "Description".PadRight(width - lead - heading.Length), width - heading.Length) + heading, true, ReceiptLineKind.Text, null);
        }

        for (var n = 0; n < items.Count; n++)
        {
            var item = items[n];
            // A blank line between items.
            if (n > 0)
            {
                // This blank line is what the bordered layout turns into a dashed rule.
                yield return Plain(string.Empty);
            }

            var number = (n + 1).ToString(Display);
            // The unit follows the name in brackets, closed up to it where both
            // end the last line of the description.
            var parts = ReceiptText.Wrap(ReceiptText.BreakLongWords(item.Unit is null ? item.Name : $"{item.Name} ({item.Unit})", textW), textW).Select(Spaced).DefaultIfEmpty(string.Empty).ToList();
            if (item.Unit is { } attached && parts[^1].EndsWith($" ({attached})", StringComparison.Ordinal))
            {
                // The space before the bracket is removed: a last line ending "Tea (Box)" loses 3
                // + 3 characters and becomes "Tea(Box)".
                parts[^1] = $"{parts[^1][..^(attached.Length + 3)]}({attached})";
            }

            // Figures share the first description line only in the side-by-side layout.
            var headline = item.Price is not null && !stacked;
            for (var p = 0; p < parts.Count; p++)
            {
                // The first part carries the number and, beside it, the figures.
                yield return Plain(Cell(p == 0 ? number : string.Empty, parts[p], headline && p == 0 ? Cells(item.Price!, item.Qty!, item.Total) : string.Empty).TrimEnd());
            }

            if (item.Price is not null && stacked)
            {
                // In the stacked layout the figures go on a line of their own, right-aligned to
                // the full width.
                yield return Plain(Cells(item.Price, item.Qty!, item.Total).PadLeft(width));
            }

            // A line with several sizes lists each of them under the item's own
            // line, with the number blank and the size's own figures.
            foreach (var size in item.Sizes)
            {
                // Size rows have no number and are indented two spaces under the description, with
                // their own figures at the right.
                yield return Plain(Cell(string.Empty, "  " + size.Name, Cells(size.Price, size.Qty, size.Total)));
            }

            // A legacy pack note keeps its own line, ranged under the money
            // like the rows.
            if (item.OldPack is { } note)
            {
                // The note is padded to the total column's width, so its amount lines up with the
                // other totals.
                yield return Plain(Cell(string.Empty, $"  {note}", item.Total.PadLeft(totalW)));
            }
        }
    }

    /// <summary>
    /// Price and Qty are null for multi-size and legacy items. Sizes is empty unless there are
    /// several pack rows, and OldPack is set only for a legacy note.
    /// </summary>
    private sealed record Item(string Name, string? Unit, string? Price, string? Qty, string Total, IReadOnlyList<SizeRow> Sizes, string? OldPack);

    private sealed record SizeRow(string Name, string Price, string Qty, string Total);

    private static ReceiptLine Plain(string text) => new(text, false, ReceiptLineKind.Text, null);

    /// <summary>
    /// No blank against a break: the space a line would wrap at is held as a
    /// space the paper cannot break on, so "40g" or "1L" stays with the number
    /// in front of it. The printed characters themselves never carry one.
    /// </summary>
    private static string KeepUnits(string name) =>
        Regex.Replace(name, @"(\d) (?=(?:g|kg|L|l|ml|pcs)\b)", $"$1{NoBreak}");

    /// <summary>
    /// Turns the no-break spaces that KeepUnits put between a digit and a unit such as g, kg, ml or
    /// pcs back into ordinary spaces once wrapping is done.
    /// </summary>
    private static string Spaced(string text) => text.Replace(NoBreak, ' ');

    /// <summary>
    /// A word wider than the paper is broken at the paper's own width first,
    /// so no character is dropped off a receipt that has no width left for it.
    /// </summary>
    private static string BreakLongWords(string text, int width) =>
        string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(w => Enumerable.Range(0, (w.Length + width - 1) / width)
                .Select(i => w.Substring(i * width, Math.Min(width, w.Length - i * width)))));

    private static IEnumerable<string> Field(string label, string value, int width)
    {
        // The lead is always 15 characters wide, so on 48 columns a value wraps at 33 and in a
        // frame on 58 mm paper at 13.
        var lead = label.PadRight(12) + " : ";
        // Long words are broken into pieces first so none of their characters are cut away by
        // Wrap; an empty value still yields one line showing the label.
        var parts = Wrap(BreakLongWords(value, width - lead.Length), width - lead.Length).DefaultIfEmpty(string.Empty).ToList();
        yield return lead + parts[0];
        foreach (var part in parts.Skip(1))
        {
            yield return new string(' ', lead.Length) + part;
        }
    }

    private static string Fit(string text, int width) => text.Length > width ? text[..(width - 1)] + "…" : text;

    /// <summary>Breaks text into lines at most <paramref name="width"/> characters long.</summary>
    public static IEnumerable<string> Wrap(string text, int width)
    {
        // Wrapping is greedy, and repeated spaces collapse because empty pieces are removed when
        // splitting.
        var line = new StringBuilder();
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A new line starts only when the next word and its joining space would pass the
            // width, so a single word always starts an empty line.
            if (line.Length > 0 && line.Length + 1 + word.Length > width)
            {
                yield return line.ToString();
                line.Clear();
            }

            // A word longer than the whole width is cut at the width and its remaining characters
            // are dropped, which is why callers run BreakLongWords first.
            line.Append(line.Length > 0 ? " " : string.Empty).Append(word.Length > width ? word[..width] : word);
        }

        if (line.Length > 0)
        {
            yield return line.ToString();
        }
    }

    /// <summary>
    /// Text too long is cut to the width. Shorter text gets the rounded-down half of the spare
    /// space on the left and no padding on the right.
    /// </summary>
    private static string Center(string text, int width) =>
        text.Length >= width ? text[..width] : new string(' ', (width - text.Length) / 2) + text;
}
