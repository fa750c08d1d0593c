/*
 * Prints receipt lines on a Windows printer. Print moves onto the dispatcher thread, gets a ticket
 * and the driver's printable area, and has Draw lay the lines out; it then validates a second
 * ticket sized to the drawn height and writes the visual. Draw centres a content column in the
 * printable area and derives the font size from the column count. It walks the lines twice with
 * identical per-kind heights, once to size the page and once to draw. Logos and barcodes are kept
 * on the 203 dpi dot grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Pos.Core.Labels;
using Pos.Core.Sales;
using Pos.Core.Settings;
using Pos.Infrastructure.Printing;

namespace Pos.Desktop.Printing;

/// <summary>
/// Driver receipt port: lays the receipt out as a WPF visual in Consolas,
/// sized so the receipt's columns fill the content width, and prints it
/// through the queue's XPS writer with a ticket sized to the drawn receipt
/// and placed within the driver's printable area.
/// </summary>
public sealed class WpfDriverReceiptPort : IDriverReceiptPort
{
    /// <summary>
    /// WPF units are 96 per inch, so one millimetre is about 3.78 dips.
    /// </summary>
    private const double DipPerMm = 96.0 / 25.4;
    /// <summary>
    /// One 203 dpi printer dot is about 0.473 dips.
    /// </summary>
    private const double DipPerDot = 96.0 / 203.0;

    public void Print(string printerName, string documentName, IReadOnlyList<ReceiptLine> lines, int paperMm)
    {
        // Printing components expect the application (STA) thread.
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        if (!dispatcher.CheckAccess())
        {
            // Invoke runs synchronously, so the outer call returns only after the job has been
            // handed to the queue.
            dispatcher.Invoke(() => Print(printerName, documentName, lines, paperMm));
            return;
        }
        using var server = new LocalPrintServer();
        using var queue = server.GetPrintQueue(printerName);
        double paperWidth = paperMm * DipPerMm;
        // This first ticket uses a provisional height of 6 mm per line, at least 100 mm, only so
        // the driver can report capabilities; 30 lines ask for 180 mm.
        var ticket = Validate(queue, paperWidth, Math.Max(100, lines.Count * 6) * DipPerMm);
        // The driver may adjust the requested width, so layout uses the validated width, or the
        // paper width if none comes back.
        double width = ticket.PageMediaSize?.Width ?? paperWidth;
        (double Origin, double Extent)? area = null;
        double top = 0;
        try
        {
            // If the driver cannot report capabilities, area stays null and Draw centres within
            // the full page width with a top of 0.
            var imageable = queue.GetPrintCapabilities(ticket).PageImageableArea;
            if (imageable is not null && imageable.ExtentWidth > 0)
            {
                area = (imageable.OriginWidth, imageable.ExtentWidth);
                top = imageable.OriginHeight;
            }
        }
        catch (Exception ex) when (ex is PrintQueueException or InvalidOperationException or ArgumentException) { }
        var drawn = Draw(lines, paperMm, width, area, top);
        queue.CurrentJobSettings.Description = documentName;
        // The final ticket carries the exact drawn height, so the page ends just after the bottom
        // space.
        PrintQueue.CreateXpsDocumentWriter(queue).Write(drawn.Visual, Validate(queue, width, drawn.Height));
    }

    /// <summary>Merge the page size into the user's (or default) ticket and validate it.</summary>
    private static PrintTicket Validate(PrintQueue queue, double width, double height) =>
        queue.MergeAndValidatePrintTicket(queue.UserPrintTicket ?? queue.DefaultPrintTicket, new PrintTicket
        {
            PageMediaSize = new PageMediaSize(width, height),
            PageOrientation = PageOrientation.Portrait,
            CopyCount = 1
        }).ValidatedPrintTicket;

    /// <summary>Pure layout, public so the geometry is unit-testable.</summary>
    public static (DrawingVisual Visual, double Width, double Height) Draw(
        IReadOnlyList<ReceiptLine> lines, int paperMm, double? pageWidth = null,
        (double Origin, double Extent)? printableArea = null, double printableTop = 0)
    {
        double page = pageWidth ?? paperMm * DipPerMm;
        const double margin = 2 * DipPerMm;
        var area = printableArea ?? (0, page);
        // Example: 80 mm paper with a 72 mm printable area gives min(68 mm, 72 - 4 mm), so 68 mm,
        // about 257.0 dips. 58 mm paper caps at 45 mm. The column is centred in the printable
        // area, not the page.
        double contentWidth = Math.Min((paperMm == 58 ? 45 : 68) * DipPerMm, area.Extent - 2 * margin);
        double left = area.Origin + (area.Extent - contentWidth) / 2;
        int columns = ReceiptText.Columns(paperMm);
        var typeface = new Typeface(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Normal,
            FontStretches.Normal);
        var boldFace = new Typeface(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Bold,
            FontStretches.Normal);
        // Size the font so one character cell is contentWidth / columns
        // wide, matching the receipt's column grid.
        var ruler = Text(new string('0', columns), typeface, 10);
        // Example: if the ruler measures 264 dips at size 10 and contentWidth is 257.0, the size
        // is floor(97.35) / 10 = 9.7. Rounding down to a tenth keeps a full row from overrunning
        // the column.
        double fontSize = Math.Floor(10 * contentWidth / ruler.WidthIncludingTrailingWhitespace * 10) / 10;
        // A size of 9.7 gives 12.61, rounded up to 13 dips per line.
        double lineHeight = Math.Ceiling(fontSize * 1.3);
        // At least 8 mm from the page top, or 2 mm below the driver's printable top if that is
        // further down.
        double top = Math.Max(8 * DipPerMm, printableTop + margin);
        const double bottomSpace = 10 * DipPerMm;
        // Bar height from the printer's dot height, scaled to dips.
        double barCap = EscPos.BarHeightDots(paperMm) * DipPerDot;
        // Each kind's height here must equal its advance in the drawing loop, or the page would
        // cut off or leave slack. A barcode takes a line above, the bars, a text line and half a
        // line after it. A logo takes its dot height plus 2 mm, or one line when it has no bits.
        double height = Math.Ceiling(top + lines.Sum(line =>
            line.Kind switch
            {
                ReceiptLineKind.Title => 2 * lineHeight,
                ReceiptLineKind.Barcode => lineHeight + barCap + lineHeight + lineHeight / 2,
                ReceiptLineKind.Logo => line.Logo is { } l ? l.Height * DipPerDot + margin : lineHeight,
                _ => lineHeight,
            }) + bottomSpace);
        var visual = new DrawingVisual();
        // Nearest-neighbour keeps logo pixels as hard edges instead of blending them across dots.
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, page, height));
            double y = top;
            foreach (var line in lines)
            {
                switch (line.Kind)
                {
                    case ReceiptLineKind.Title:
                        // Headings are trimmed, bold, double size and centred, and they advance
                        // two lines.
                        var heading = Text(EscPos.Printable(line.Text.Trim()), boldFace, fontSize * 2);
                        dc.DrawText(heading, new Point(left + (contentWidth - heading.WidthIncludingTrailingWhitespace) / 2, y));
                        break;
                    case ReceiptLineKind.Logo when line.Logo is { } logo:
                        // Centred, with the left edge snapped to the printer's dot grid.
                        double logoWidth = logo.Width * DipPerDot;
                        // Example: a left edge of 100.3 dips is 212.09 dots, which rounds to 212,
                        // about 100.26 dips, so each logo pixel lands on one printer dot.
                        double logoLeft = Math.Round((left + (contentWidth - logoWidth) / 2) / DipPerDot) * DipPerDot;
                        dc.DrawImage(LogoBitmap(logo), new Rect(logoLeft, y, logoWidth, logo.Height * DipPerDot));
                        break;
                    case ReceiptLineKind.Barcode:
                        DrawBarcode(dc, line.Text, paperMm, left + contentWidth / 2, y + lineHeight, barCap);
                        var human = Text(EscPos.Printable(line.Text), typeface, fontSize);
                        // The human-readable value sits 2 dips below the bars, centred in the
                        // column.
                        dc.DrawText(human, new Point(left + (contentWidth - human.WidthIncludingTrailingWhitespace) / 2, y + lineHeight + barCap + 2));
                        break;
                    // Box-drawing characters are drawn as lines in their
                    // cells rather than as glyphs.
                    case ReceiptLineKind.Text when ReceiptText.IsBoxLine(line.Text):
                        // Box characters become spaces so that their glyphs do not overlap the
                        // lines DrawFrame adds; the line's other characters still print in their
                        // columns.
                        dc.DrawText(Text(EscPos.Printable(new string(line.Text.Select(
                            ch => ReceiptText.BoxCharacters.Contains(ch) ? ' ' : ch).ToArray())),
                            line.Bold ? boldFace : typeface, fontSize), new Point(left, y));
                        // The cell width matches one character cell because the font was sized so
                        // that columns characters fill contentWidth.
                        DrawFrame(dc, line.Text, left, y, contentWidth / columns, lineHeight);
                        break;
                    default:
                        dc.DrawText(Text(EscPos.Printable(line.Text), line.Bold ? boldFace : typeface, fontSize),
                            new Point(left, y));
                        break;
                }
                // Must stay in step with the height sum above; a logo line without bits falls to
                // the default single line in both places.
                y += line.Kind switch
                {
                    ReceiptLineKind.Title => 2 * lineHeight,
                    ReceiptLineKind.Barcode => lineHeight + barCap + lineHeight + lineHeight / 2,
                    ReceiptLineKind.Logo when line.Logo is { } l => l.Height * DipPerDot + margin,
                    _ => lineHeight,
                };
            }
        }
        return (visual, page, height);
    }

    /// <summary>Frame cells as lines two printer dots wide.</summary>
    private static void DrawFrame(DrawingContext dc, string text, double left, double y, double cell, double lineHeight)
    {
        // One frozen pen serves every segment; two dots are about 0.95 dips.
        var pen = new Pen(Brushes.Black, 2 * DipPerDot);
        pen.Freeze();
        // The horizontal rule runs through the middle of the line.
        double rule = y + lineHeight / 2;
        for (int i = 0; i < text.Length; i++)
        {
            double a = left + i * cell, middle = a + cell / 2, b = a + cell;
            // Each box character sets which arms are drawn from the cell centre: '├' joins up,
            // down and right, '─' spans the full cell, and any other character draws nothing.
            var (up, down, leftArm, rightArm) = text[i] switch
            {
                '│' => (true, true, false, false),
                '├' => (true, true, false, true),
                '┤' => (true, true, true, false),
                '─' => (false, false, true, true),
                '┌' => (false, true, false, true),
                '┐' => (false, true, true, false),
                '└' => (true, false, false, true),
                '┘' => (true, false, true, false),
                _ => (false, false, false, false),
            };
            if (up) dc.DrawLine(pen, new Point(middle, y), new Point(middle, rule));
            if (down) dc.DrawLine(pen, new Point(middle, rule), new Point(middle, y + lineHeight));
            if (leftArm) dc.DrawLine(pen, new Point(a, rule), new Point(middle, rule));
            if (rightArm) dc.DrawLine(pen, new Point(middle, rule), new Point(b, rule));
        }
    }

    /// <summary>
    /// The logo's bits as a bitmap: the stored bits mark ink while set
    /// BlackWhite pixels are white, so every byte is inverted.
    /// </summary>
    public static BitmapSource LogoBitmap(ReceiptLogo logo)
    {
        var inverted = logo.Bits;
        for (int i = 0; i < inverted.Length; i++) inverted[i] = (byte)~inverted[i];
        // At 203 dpi the bitmap draws at its printed size.
        var bitmap = BitmapSource.Create(logo.Width, logo.Height, 203, 203,
            PixelFormats.BlackWhite, null, inverted, logo.Stride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Code 128 drawn as bars into the XPS graphics.</summary>
    private static void DrawBarcode(DrawingContext dc, string value, int paperMm, double centerX, double y, double barHeight)
    {
        var widths = Code128.Widths(value);
        int module = EscPos.ModuleDots(value, paperMm);
        // Positions are worked out in whole printer dots, with each width unit being module dots
        // wide.
        int totalUnits = widths.Sum() * module;
        // Rounding puts every bar on a dot. Example: a centre of 150 dips is 317.19 dots, so with
        // 200 dots of bars the start is 217.19, rounded to 217.
        double x = Math.Round(centerX / DipPerDot - totalUnits / 2.0);
        for (int i = 0; i < widths.Count; i++)
        {
            double width = widths[i] * module;
            // Even entries are bars and odd entries are spaces, so only even indices draw, while
            // every entry advances x.
            if (i % 2 == 0) dc.DrawRectangle(Brushes.Black, null, new Rect(x * DipPerDot, y, width * DipPerDot, barHeight));
            x += width;
        }
    }

    /// <summary>
    /// A fixed culture and a pixels-per-dip of 1 keep text measurement independent of the user's
    /// locale and display scaling.
    /// </summary>
    private static FormattedText Text(string text, Typeface typeface, double size) => new(
        text, System.Globalization.CultureInfo.GetCultureInfo("en-US"),
        FlowDirection.LeftToRight, typeface, size, Brushes.Black, 1);
}
