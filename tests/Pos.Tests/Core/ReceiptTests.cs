/*
 * Checks receipt text and ESC/POS byte output for one split-payment sale with a discount and two
 * items. ReceiptText.Lines gives typed lines (title, text, barcode) and Build gives plain text;
 * the tests check layout, widths on 80 and 58 mm paper with and without borders, and the
 * payment-mode summary. EscPos tests compare exact byte streams for Code 128 data, the barcode
 * command and module width. Whole-document tests check the reset, bold, box-drawing rows, replaced
 * non-ASCII characters, and the final feed and cut.
 */
using System.Text;
using Pos.Core.Sales;
using Pos.Core.Suppliers;
using Xunit;

namespace Pos.Tests.Core;

public class ReceiptTests
{
    /// <summary>
    /// The first entry is padded and the second empty; the title line is expected trimmed.
    /// </summary>
    private static readonly string[] Header = ["  Corner Shop ", "", "Main Bazaar, Lahore"];
    /// <summary>
    /// This is 14:05 at +5. The receipt prints "2:05 PM", so times appear in the sale's local time,
    /// not UTC.
    /// </summary>
    private static readonly DateTimeOffset At = new(2026, 3, 1, 14, 5, 0, TimeSpan.FromHours(5));

    /// <summary>A split bill: 1,000 less 100 discount, paid 500 cash and 400 JazzCash.</summary>
    private static Sale SplitSale() => new()
    {
        BillNo = "01-000004", Cashier = "Ayesha", Subtotal = 1000m, Discount = 100m, Total = 900m,
        CashReceived = 500m, Change = 0m, OtherPaid = 400m,
        Payments =
        [
            new() { LineNo = 1, Method = PaymentMethod.Cash, Amount = 500m },
            new() { LineNo = 2, Method = PaymentMethod.JazzCash, Amount = 400m, Reference = "TX-88" },
        ],
        Lines =
        [
            new() { NameSnapshot = "Panadol 500 mg", UnitPrice = 10m, Qty = 20m, Amount = 200m, PackText = "2 strips", PackRows = "Strip|100|2" },
            new() { NameSnapshot = "Sugar 1 kg", UnitPrice = 800m, Qty = 1m, Amount = 800m },
        ],
    };

    [Fact]
    public void Sale_receipt_shows_items_totals_and_the_split_payment()
    {
        var lines = ReceiptText.Lines(Header, SplitSale(), At);
        var texts = lines.Select(l => l.Text).ToList();

        // Only the first header entry becomes the bold title line.
        Assert.Equal(new ReceiptLine("Corner Shop", true, ReceiptLineKind.Title), lines[0]);
        Assert.Contains(lines, l => l.Bold && l.Text.Trim() == "Bill #01-000004");
        Assert.Contains("01-03-2026 2:05 PM", texts.Select(t => t.Trim()));
        Assert.Contains("Payment mode : Cash + JazzCash", texts);
        // The first item prints from its pack row "Strip|100|2": unit "(Strip)", price 100 and
        // quantity 2, in place of unit price 10 and qty 20; the amount stays 200.
        Assert.Contains("1 - Panadol 500 mg(Strip)        100    2    200", texts);
        Assert.Contains("2 - Sugar 1 kg                   800    1    800", texts);
        Assert.Contains(lines, l => l.Bold && l.Text.TrimStart().StartsWith("Payable:") && l.Text.EndsWith("Rs 900"));
        // Each payment gets its own row, with the method name in capitals and the amount at the
        // right.
        Assert.Contains(texts, t => t.StartsWith("JAZZCASH") && t.EndsWith(" 400"));
        Assert.Contains("  TID TX-88", texts);
        Assert.Contains(lines, l => l.Bold && l.Text.StartsWith("Total :-") && l.Text.EndsWith(" 900"));
        // The bill number appears exactly once as a barcode line, not bold.
        Assert.Equal(new ReceiptLine("01-000004", false, ReceiptLineKind.Barcode), Assert.Single(lines, l => l.Kind == ReceiptLineKind.Barcode));
        // The last two text lines, trimmed, are the standard footer.
        Assert.Equal(ReceiptText.Footer, texts.TakeLast(2).Select(t => t.Trim()));
        // No printed line may keep a '\x01' character.
        Assert.DoesNotContain(texts, t => t.Contains('\x01'));
    }

    [Theory]
    [InlineData(80, false)]
    [InlineData(58, false)]
    [InlineData(80, true)]
    [InlineData(58, true)]
    public void Every_line_fits_the_paper(int paperMm, bool borders)
    {
        var sale = SplitSale();
        // The long name and the five-digit amount test wrapping and column widths on narrow paper.
        sale.Lines.Add(new() { NameSnapshot = "Paracetamol-Extra-Strength-Caplets-Family-Pack-Of-Twenty-Four", UnitPrice = 1250m, Qty = 12m, Amount = 15000m });
        var columns = ReceiptText.Columns(paperMm);

        var lines = ReceiptText.Lines(Header, sale, At, paperMm, borders: borders).Where(l => l.Kind == ReceiptLineKind.Text).ToList();

        // Every text line fits within Columns(paperMm), and each box line fills the width exactly.
        Assert.All(lines, l => Assert.True(l.Text.Length <= columns, $"'{l.Text}' is wider than {columns}"));
        Assert.All(lines.Where(l => ReceiptText.IsBoxLine(l.Text)), l => Assert.Equal(columns, l.Text.Length));
        // Box lines appear only when borders is set.
        Assert.Equal(borders, lines.Any(l => ReceiptText.IsBoxLine(l.Text)));
    }

    [Fact]
    public void Credit_covering_the_bill_prints_nothing_payable_and_no_payment_table()
    {
        // A credit of 1,200 covers the 900 total, with no cash, other payment or payment rows.
        var sale = SplitSale();
        (sale.ReturnCredit, sale.CashReceived, sale.OtherPaid, sale.Payments) = (1200m, 0m, 0m, []);

        // The footer is empty, so the thank-you text must not appear.
        var text = ReceiptText.Build(Header, sale, At, footer: []);

        Assert.Contains("Payment mode : Return credit", text);
        Assert.Matches(@"Return credit:\s+1,200", text);
        // Payable is Rs 0, not negative, even though the credit is 300 more than the total.
        Assert.Matches(@"Payable:\s+Rs 0\r?\n", text);
        Assert.DoesNotContain("MODE OF PAYMENT", text);
        Assert.DoesNotContain("Thank you", text);
    }

    /// <summary>
    /// Each distinct method is named once, in first-seen order, so Cash, second method, Cash gives
    /// "Cash + " and the second method's name. Cash is named when there are no methods and cash is
    /// above 0. Return credit comes last, capitalised only when it stands alone. Bank prints as
    /// "Bank transfer".
    /// </summary>
    [Theory]
    [InlineData(new PaymentMethod[0], 0, 500, "Cash")]
    [InlineData(new PaymentMethod[0], 200, 0, "Return credit")]
    [InlineData(new PaymentMethod[0], 200, 100, "Cash + return credit")]
    [InlineData(new[] { PaymentMethod.Cash, PaymentMethod.JazzCash, PaymentMethod.Cash }, 0, 0, "Cash + JazzCash")]
    [InlineData(new[] { PaymentMethod.Bank }, 50, 0, "Bank transfer + return credit")]
    public void Payment_mode_names_each_method_once_and_credit_last(PaymentMethod[] methods, int credit, int cash, string expected) =>
        Assert.Equal(expected, ReceiptText.PaymentMode(methods, credit, cash));

    /// <summary>
    /// Strings become ASCII bytes and every other part one byte through Convert.ToByte, so values
    /// must be 0 to 255.
    /// </summary>
    private static byte[] Bytes(params object[] parts) =>
        [.. parts.SelectMany(p => p is string s ? Encoding.ASCII.GetBytes(s) : [Convert.ToByte(p)])];

    /// <summary>
    /// Digit runs are packed as pairs after "{C", letters follow "{B", and a literal "{" is
    /// doubled. A switch is emitted whenever the kind of character changes, as in "1234AB" and
    /// "AB1234".
    /// </summary>
    [Theory]
    [InlineData("ABC", new object[] { "{BABC" })]
    [InlineData("12345678", new object[] { "{C", 12, 34, 56, 78 })]
    [InlineData("1234AB", new object[] { "{C", 12, 34, "{BAB" })]
    [InlineData("AB1234", new object[] { "{BAB{C", 12, 34 })]
    [InlineData("A{", new object[] { "{BA{{" })]
    public void Code128_data_selects_sets_and_leaves_out_check_and_stop(string value, object[] expected) =>
        Assert.Equal(Bytes(expected), EscPos.Code128Data(value));

    [Fact]
    public void Barcode_command_is_centred_with_readable_text_below()
    {
        // The Code 128 length byte is 6: two for "{C" and four digit pairs. The command is wrapped
        // in centred alignment and a line feed, and left alignment is restored after it.
        Assert.Equal(Bytes(0x0A, 0x1B, 0x61, 1, 0x1D, 0x48, 2, 0x1D, 0x66, 0, 0x1D, 0x68, 80, 0x1D, 0x77, 3,
                0x1D, 0x6B, 0x49, 6, "{C", 12, 34, 56, 78, 0x0A, 0x1B, 0x61, 0),
            EscPos.Barcode("12345678", 80));
    }

    [Theory]
    [InlineData("ABC", 80, 3)]
    [InlineData("ABC", 58, 2)]
    [InlineData("ABCDEFGHIJKLMNOPQRST", 80, 2)]
    [InlineData("ABCDEFGHIJKLMNOPQRST", 58, 1)]
    // 20 letters: 22 symbols, 244 modules + 20 quiet = 264, which fits twice on 576 dots but not on 384.
    public void Module_width_is_the_largest_that_fits_with_quiet_zones(string value, int paperMm, int dots) =>
        Assert.Equal(dots, EscPos.ModuleDots(value, paperMm));

    [Fact]
    public void Document_stream_resets_marks_bold_joins_rules_and_cuts()
    {
        // The input uses Environment.NewLine, while the output uses single 0x0A line feeds.
        var nl = Environment.NewLine;
        var text = $"Corner Shop{nl}┌──┐{nl}└──┘{nl}TOTAL 2 × 5{nl}price…{nl}";

        // The list picks the lines to print in bold by their exact text; the "TOTAL" argument also
        // bolds the line starting with it.
        var bytes = EscPos.BuildDocument(text, ["Corner Shop"], "TOTAL");

        var cp437 = CodePagesEncodingProvider.Instance.GetEncoding(437)!;
        // The stream starts with printer reset, code page 0 and left alignment. Box rows go out as
        // code page 437 bytes with line spacing set to 24 (ESC 3) so rules meet, then ESC 2
        // restores the default. "×" becomes "x" and "…" becomes "." before a four-line feed and
        // the cut.
        Assert.Equal(Bytes(0x1B, 0x40, 0x1B, 0x74, 0, 0x1B, 0x61, 0,
                0x1B, 0x45, 1, "Corner Shop", 0x0A, 0x1B, 0x45, 0,
                0x1B, 0x33, 24).Concat(cp437.GetBytes("┌──┐\n└──┘\n"))
                .Concat(Bytes(0x1B, 0x32, 0x1B, 0x45, 1, "TOTAL 2 x 5", 0x0A, 0x1B, 0x45, 0, "price.", 0x0A,
                    0x1B, 0x64, 4, 0x1D, 0x56, 0x42, 0)),
            bytes);
    }

    [Fact]
    public void Sale_stream_prints_the_shop_name_as_a_title_and_the_bill_number_as_a_barcode()
    {
        var sale = SplitSale();
        var bytes = EscPos.Build(Header, sale, At);

        // The title is centred with print mode 0x38 (emphasis, double height and width), after
        // which mode and alignment are reset.
        Assert.True(Contains(bytes, Bytes(0x1B, 0x61, 1, 0x1B, 0x21, 0x38, "Corner Shop", 0x0A, 0x1B, 0x21, 0, 0x1B, 0x61, 0)));
        Assert.True(Contains(bytes, EscPos.Barcode(sale.BillNo, 80)));
        // Every sale stream ends with the same seven feed-and-cut bytes.
        Assert.Equal(Bytes(0x1B, 0x64, 4, 0x1D, 0x56, 0x42, 0), bytes[^7..]);
    }

    private static bool Contains(byte[] haystack, byte[] needle) => haystack.AsSpan().IndexOf(needle) >= 0;
}
