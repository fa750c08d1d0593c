/*
 * Turns receipt lines into one ESC/POS byte stream for a thermal printer. Each public builder gets
 * its lines from a text builder (sale, return, test or any document), may put a logo line first,
 * and passes them to FromLines. FromLines writes a reset and code-page preamble, then encodes each
 * line by its kind, and ends with a feed and cut. Barcode lines go through Barcode, which sizes
 * the bars with ModuleDots and BarHeightDots and encodes the symbols with Code128Data. Logo lines
 * go through Raster.
 */
using Pos.Core.Labels;
using Pos.Core.Settings;

namespace Pos.Core.Sales;

/// <summary>Builds an ESC/POS byte stream (code page 437 + paper cut) from receipt lines:
/// title lines print double-size and centred, bold lines in bold, logos as raster images,
/// barcode lines as Code 128, and box-drawing rules with tight line spacing so they join.</summary>
public static class EscPos
{
    /// <summary>
    /// Written first in every stream, so the printer starts from its defaults before the code page
    /// and alignment are set.
    /// </summary>
    private static readonly byte[] Init = [0x1B, 0x40];
    private static readonly byte[] CodePage437 = [0x1B, 0x74, 0x00];
    private static readonly byte[] AlignLeft = [0x1B, 0x61, 0x00];
    private static readonly byte[] AlignCenter = [0x1B, 0x61, 0x01];
    private static readonly byte[] BoldOn = [0x1B, 0x45, 0x01];
    private static readonly byte[] BoldOff = [0x1B, 0x45, 0x00];
    private static readonly byte[] TitleOn = [0x1B, 0x21, 0x38];
    private static readonly byte[] TitleOff = [0x1B, 0x21, 0x00];
    /// <summary>
    /// Written once at the very end of every stream, after any line-spacing reset.
    /// </summary>
    private static readonly byte[] FeedAndCut = [0x1B, 0x64, 0x04, 0x1D, 0x56, 0x42, 0x00];

    /// <summary>Code page 437 comes from the code pages provider, which has to be registered.</summary>
    static EscPos()
    {
        // A static constructor runs before any member of EscPos is first used, so GetEncoding(437)
        // in FromLines always finds the provider.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Any paperMm other than 58 gets the 80mm widths in PrintableDots, ModuleDots and
    /// BarHeightDots.
    /// </summary>
    public static byte[] Build(IReadOnlyList<string> header, Sale sale, DateTimeOffset localTime, int paperMm = 80,
        IReadOnlyList<string>? footer = null, ReceiptLogo? logo = null, bool borders = false) =>
        FromLines(ReceiptText.Lines(header, sale, localTime, paperMm, footer, logo, borders), paperMm);

    /// <summary>
    /// Unlike Build, a return ticket takes no footer and no borders option.
    /// </summary>
    public static byte[] BuildReturn(IReadOnlyList<string> header, SaleReturn ret, DateTimeOffset localTime, int paperMm = 80,
        ReceiptLogo? logo = null) => FromLines(ReturnLines(header, ret, localTime, paperMm, logo), paperMm);

    /// <summary>The return ticket as lines, with the logo first when there is one. The line starting
    /// with "CREDIT" (an exchange) or "REFUND" (otherwise) prints bold.</summary>
    public static IReadOnlyList<ReceiptLine> ReturnLines(IReadOnlyList<string> header, SaleReturn ret, DateTimeOffset localTime,
        int paperMm = 80, ReceiptLogo? logo = null) =>
        WithLogo(logo, ReceiptLines.Mark(ReturnReceiptText.Build(header, ret, localTime, paperMm),
            header, ret.ExchangeSaleId.HasValue ? "CREDIT" : "REFUND"));

    /// <summary>Any printed document in the same wire format. Lines starting with
    /// <paramref name="boldLine"/> print bold.</summary>
    public static byte[] BuildDocument(string text, IReadOnlyList<string> header, string boldLine, int paperMm = 80) =>
        FromLines(ReceiptLines.Mark(text, header, boldLine), paperMm);

    /// <summary>
    /// Gives the same lines BuildDocument encodes; no logo is ever added here, unlike the return
    /// and test variants.
    /// </summary>
    public static IReadOnlyList<ReceiptLine> DocumentLines(string text, IReadOnlyList<string> header, string boldLine) =>
        ReceiptLines.Mark(text, header, boldLine);

    /// <summary>The printer test ticket in the same wire format.</summary>
    public static byte[] BuildTest(IReadOnlyList<string> header, string counterName, string printerName,
        DateTimeOffset localTime, int paperMm, ReceiptLogo? logo = null) =>
        FromLines(TestLines(header, counterName, printerName, localTime, paperMm, logo), paperMm);

    /// <summary>The sale ticket as the lines <see cref="Build"/> prints.</summary>
    public static IReadOnlyList<ReceiptLine> Lines(IReadOnlyList<string> header, Sale sale, DateTimeOffset localTime, int paperMm = 80,
        IReadOnlyList<string>? footer = null, ReceiptLogo? logo = null, bool borders = false) =>
        ReceiptText.Lines(header, sale, localTime, paperMm, footer, logo, borders);

    /// <summary>The test ticket as the lines <see cref="BuildTest"/> prints.</summary>
    public static IReadOnlyList<ReceiptLine> TestLines(IReadOnlyList<string> header, string counterName,
        string printerName, DateTimeOffset localTime, int paperMm, ReceiptLogo? logo = null) =>
        WithLogo(logo, ReceiptLines.Mark(TestReceipt.Build(header, counterName, printerName, localTime, paperMm),
            header, "TEST RECEIPT"));

    /// <summary>Prepends the logo as a line of kind <c>ReceiptLineKind.Logo</c>.</summary>
    private static IReadOnlyList<ReceiptLine> WithLogo(ReceiptLogo? logo, IReadOnlyList<ReceiptLine> lines) =>
        logo is null ? lines : [ReceiptLine.ForLogo(logo), .. lines];

    /// <summary>
    /// Every line restores left alignment and normal weight or size after itself, so formatting
    /// never leaks from one line into the next.
    /// </summary>
    private static byte[] FromLines(IReadOnlyList<ReceiptLine> lines, int paperMm)
    {
        // Printable has already folded the known characters; anything else code page 437 cannot
        // map encodes as '?' rather than throwing.
        var encoding = System.Text.Encoding.GetEncoding(437, new System.Text.EncoderReplacementFallback("?"),
            System.Text.DecoderFallback.ReplacementFallback);
        using var buffer = new MemoryStream();
        buffer.Write(Init);
        buffer.Write(CodePage437);
        buffer.Write(AlignLeft);

        // Box-drawing lines print with 24-dot line spacing so they join; the default spacing
        // comes back on the first line that is not one.
        var stitched = false;
        foreach (var line in lines)
        {
            // Only non-empty plain text lines can be rules, so a title, barcode or logo line
            // always ends tight spacing.
            var junction = line.Kind is ReceiptLineKind.Text && line.Text.Length > 0 && ReceiptText.IsBoxLine(line.Text);
            // A command is written only when the state changes. For example, three box lines in a
            // row write ESC 3 24 once before the first, and ESC 2 once on the next line that is
            // not a rule.
            if (junction != stitched) { buffer.Write(junction ? (ReadOnlySpan<byte>)[0x1B, 0x33, 24] : (ReadOnlySpan<byte>)[0x1B, 0x32]); stitched = junction; }
            switch (line.Kind)
            {
                // The title between double-size commands on a centred line.
                case ReceiptLineKind.Title:
                    buffer.Write(AlignCenter);
                    buffer.Write(TitleOn);
                    // Trimmed so padding spaces don't shift the centred title.
                    buffer.Write(encoding.GetBytes(Printable(line.Text.Trim())));
                    // The line feed comes before TitleOff, so the whole title line prints in the
                    // large mode.
                    buffer.WriteByte(0x0A);
                    buffer.Write(TitleOff);
                    buffer.Write(AlignLeft);
                    continue;

                // The line's text as a Code 128 symbol.
                case ReceiptLineKind.Barcode:
                    buffer.Write(Barcode(line.Text, paperMm));
                    continue;

                // The logo as a raster image; a logo line without an image prints as plain text.
                case ReceiptLineKind.Logo when line.Logo is { } logo:
                    // The ForLogo factory always sets Logo and empty text. A Logo line without an
                    // image falls through to the text path and prints a blank line.
                    buffer.Write(Raster(logo));
                    continue;
            }
            // Bold is switched on and off around each bold line, so the next line always starts in
            // normal weight.
            if (line.Bold) { buffer.Write(BoldOn); }
            buffer.Write(encoding.GetBytes(Printable(line.Text)));
            buffer.WriteByte(0x0A);
            if (line.Bold) { buffer.Write(BoldOff); }
        }
        // If the last line was a rule, default spacing is restored before the cut.
        if (stitched) { buffer.Write((ReadOnlySpan<byte>)[0x1B, 0x32]); }
        buffer.Write(FeedAndCut);
        return buffer.ToArray();
    }

    /// <summary>GS v 0 — the logo as a raster image, centred, followed by a short feed.</summary>
    public static byte[] Raster(ReceiptLogo logo)
    {
        using var buffer = new MemoryStream();
        buffer.Write(AlignCenter);
        // Mode 0, then Stride as the width field and Height as the height field, each sent low
        // byte first. For example, Stride 300 gives 0x2C, 0x01.
        buffer.Write([0x1D, 0x76, 0x30, 0x00,
            (byte)(logo.Stride & 0xFF), (byte)(logo.Stride >> 8),
            (byte)(logo.Height & 0xFF), (byte)(logo.Height >> 8)]);
        // The printer reads Stride × Height bytes after the header, so Bits must be exactly that
        // long.
        buffer.Write(logo.Bits);
        // ESC J 16 feeds 16 dots so the text below does not touch the image.
        buffer.Write(new byte[] { 0x1B, 0x4A, 0x10 });
        buffer.Write(AlignLeft);
        return buffer.ToArray();
    }

    /// <summary>The printer's raster width in dots: 384 on 58mm paper, 576 otherwise.</summary>
    public static int PrintableDots(int paperMm) => paperMm == 58 ? 384 : 576;

    /// <summary>Bar width in dots — the largest module that fits the printable area with quiet zones.</summary>
    public static int ModuleDots(string value, int paperMm)
    {
        // Adds a 10-module quiet zone on each side. For example, 100 modules give 120; on 80mm,
        // 120 × 3 = 360 ≤ 576, so the result is 3.
        var dots = Code128.Modules(value) + 2 * 10;
        // Starts at 2 dots on 58mm and 3 otherwise, and tries each smaller width down to 2. For
        // 200 modules (220 in all): on 80mm, 660 is too wide and 440 fits, so 2; on 58mm, 440 >
        // 384, so it falls to 1.
        for (var module = paperMm == 58 ? 2 : 3; module > 1; module--)
        {
            if (dots * module <= PrintableDots(paperMm)) { return module; }
        }
        // Returned even when the symbol is still wider than the printable area.
        return 1;
    }

    /// <summary>Bar height in dots.</summary>
    public static int BarHeightDots(int paperMm) => paperMm == 58 ? 64 : 80;

    /// <summary>Code 128 as ESC/POS barcode data (type 73), centred, with the readable text below.</summary>
    public static byte[] Barcode(string value, int paperMm)
    {
        var data = Code128Data(value);
        using var buffer = new MemoryStream();
        // The leading feed ends any partly filled line before alignment changes.
        buffer.WriteByte(0x0A);
        buffer.Write(AlignCenter);
        buffer.Write([0x1D, 0x48, 0x02]);                              // HRI below
        buffer.Write([0x1D, 0x66, 0x00]);                              // HRI font A
        buffer.Write([0x1D, 0x68, (byte)BarHeightDots(paperMm)]);      // dots
        buffer.Write([0x1D, 0x77, (byte)ModuleDots(value, paperMm)]);  // dots
        // Function 73 takes one length byte and then that many data bytes, counting the
        // set-selection braces.
        buffer.Write([0x1D, 0x6B, 0x49, (byte)data.Length]);
        buffer.Write(data);
        buffer.WriteByte(0x0A);
        buffer.Write(AlignLeft);
        return buffer.ToArray();
    }

    /// <summary>The Code 128 symbols as ESC/POS data, switching character sets where the start
    /// symbol or a code switch calls for it. A literal brace doubles, per the format.</summary>
    public static byte[] Code128Data(string value)
    {
        // The loop treats the first symbol as the start symbol and never sends the last two: the
        // printer adds the check symbol and the stop itself.
        var symbols = Code128.Symbols(value);
        var data = new List<byte>();
        var current = 'B';
        for (var i = 0; i < symbols.Count - 2; i++)
        {
            var symbol = symbols[i];
            if (i == 0)
            {
                // Start symbol 105 selects set C; any other start selects set B.
                current = symbol == 105 ? 'C' : 'B';
                data.Add((byte)'{');
                data.Add((byte)current);
                continue;
            }
            // Symbols 99 and 100 become "{C" and "{B" switches instead of data.
            if (current == 'B' && symbol == 99) { current = 'C'; data.Add((byte)'{'); data.Add((byte)'C'); continue; }
            if (current == 'C' && symbol == 100) { current = 'B'; data.Add((byte)'{'); data.Add((byte)'B'); continue; }
            // In set C the symbol value is sent as the byte itself; symbol 12 stands for the
            // digits "12" and is sent as byte 12.
            if (current == 'C') { data.Add((byte)symbol); continue; }
            // In set B a symbol plus 32 is its ASCII character; for example, symbol 33 gives 'A'
            // (65).
            var character = (byte)(symbol + 32);
            data.Add(character);
            // '{' (symbol 91) is doubled so the printer does not read it as a set switch.
            if (character == '{') { data.Add(character); }
        }
        return [.. data];
    }

    /// <summary>Folds characters code page 437 lacks — the multiplication sign, ellipsis, minus
    /// sign and no-break space — to plain ones.</summary>
    public static string Printable(string line) =>
        line.Replace('×', 'x').Replace('…', '.').Replace('−', '-').Replace('\u00A0', ' ');
}
