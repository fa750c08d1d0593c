/*
 * Turns greyscale images into 1-bit receipt logos, writes them as raw PBM bytes and reads them
 * back, names printer ports for display, and builds a plain-text test receipt. A ReceiptLogo
 * copies its dots in and hands out copies, and every way of making one goes through the
 * constructor's size checks. FromGrey and FromPbm return null rather than throw when there is no
 * usable logo.
 */
using System.Globalization;
using System.Text;
using Pos.Core.Sales;

namespace Pos.Core.Settings;

/// <summary>A receipt logo, after image work: 1-bit, at most 320 dots wide and 160 high.</summary>
public sealed class ReceiptLogo
{
    public const int MaxWidth = 320, MaxHeight = 160;
    public const long MaxFileBytes = 10L * 1024 * 1024;

    private readonly byte[] _bits;
    public ReceiptLogo(int width, int height, byte[] bits)
    {
        if (width is < 1 or > MaxWidth || height is < 1 or > MaxHeight)
            throw new ArgumentOutOfRangeException(nameof(width), $"A logo is 1 to {MaxWidth} dots wide and 1 to {MaxHeight} high.");
        // Each row takes a whole number of bytes, so a logo 10 dots wide and 3 rows high needs 2 ×
        // 3 = 6 bytes, with the unused bits at each row's end as padding.
        if (bits.Length != (width + 7) / 8 * height) throw new ArgumentException("The dots don't match the size.", nameof(bits));
        Width = width;
        Height = height;
        // The spread makes a private copy, so later changes to the caller's array don't reach the
        // logo.
        _bits = [.. bits];
    }

    /// <summary>Darker than <c>threshold</c>, trimmed to the ink. <c>null</c> when there's nothing dark enough.</summary>
    /// <remarks><paramref name="grey"/> is row-major and full size. Shrinking it is the caller's job; past
    /// <see cref="MaxWidth"/> and <see cref="MaxHeight"/> the ink is cut off.</remarks>
    public static ReceiptLogo? FromGrey(int width, int height, byte[] grey, int threshold = 128)
    {
        // The ink box starts inverted so the first dark pixel sets all four edges; if no pixel is
        // dark enough, right stays -1.
        var left = width; var right = -1; var top = height; var bottom = -1;
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
            if (grey[y * width + x] < threshold)
            {
                left = Math.Min(left, x); right = Math.Max(right, x);
                top = Math.Min(top, y); bottom = Math.Max(bottom, y);
            }
        if (right < 0) return null;
        // Cropping keeps the left and top of the ink box: ink 400 dots wide keeps its first 320
        // columns.
        var w = Math.Min(MaxWidth, right - left + 1);
        var h = Math.Min(MaxHeight, bottom - top + 1);
        var stride = (w + 7) / 8;
        var bits = new byte[stride * h];
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
            if (grey[(top + y) * width + left + x] < threshold) bits[y * stride + x / 8] |= (byte)(0x80 >> x % 8);
        return new ReceiptLogo(w, h, bits);
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride => (Width + 7) / 8;
    public byte[] Bits => [.. _bits];
    /// <summary>Most-significant bit leftmost, rows top-down — the layout ESC/POS's <c>GS v 0</c> takes directly.</summary>
    public bool IsBlack(int x, int y) => (_bits[y * Stride + x / 8] & (0x80 >> x % 8)) != 0;

    /// <summary>The logo as it goes on disk: a raw PBM (P4), 1-bit.</summary>
    public byte[] ToPbm()
        => Encoding.ASCII.GetBytes(string.Create(CultureInfo.InvariantCulture, $"P4\n{Width} {Height}\n")).Concat(_bits).ToArray();

    /// <summary>Parses what <see cref="ToPbm"/> wrote. <c>null</c> for anything else, or anything that can't be a logo.</summary>
    public static ReceiptLogo? FromPbm(byte[] pbm)
    {
        // Eight bytes is the smallest possible file: "P4", a separator, "1 1", a separator and one
        // row byte; anything shorter or without that magic gives null.
        if (pbm is null || pbm.Length < 8 || pbm[0] != 'P' || pbm[1] != '4') return null;
        var at = 2;
        // Skips whitespace, then reads digits from the shared position and advances it; no digits,
        // or a value too large for int, gives null, so a header with a # comment also gives null.
        int? Number()
        {
            while (at < pbm.Length && char.IsWhiteSpace((char)pbm[at])) at++;
            var from = at;
            while (at < pbm.Length && char.IsAsciiDigit((char)pbm[at])) at++;
            return at > from && int.TryParse(Encoding.ASCII.GetString(pbm, from, at - from),
                NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;
        }
        if (Number() is not { } width || Number() is not { } height || at >= pbm.Length) return null;
        // The header ends in exactly one separator byte, so the dots start right after it even if
        // their first byte looks like whitespace.
        at++; // the single whitespace byte after the header
        var stride = (width + 7) / 8;
        // What is left must be exactly the dots: for a 10 × 3 logo that is 6 bytes, and one byte
        // more or less gives null.
        if (width is < 1 or > MaxWidth || height is < 1 or > MaxHeight || pbm.Length - at != stride * height) return null;
        return new ReceiptLogo(width, height, pbm[at..]);
    }

    /// <summary>
    /// Needs the same size and identical dot bytes; null never matches.
    /// </summary>
    public bool SameAs(ReceiptLogo? other) => other is not null && other.Width == Width && other.Height == Height && _bits.AsSpan().SequenceEqual(other._bits);
}

/// <summary>A printer Windows knows, as it reports it.</summary>
public sealed record InstalledPrinter(string Name, string Port, PrinterState State)
{
    /// <summary>The port as the chooser says it — "USB002" tells the owner nothing, "USB" does.</summary>
    public string PortLabel => Port switch
    {
        _ when Port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) => "USB",
        _ when Port.StartsWith("WSD", StringComparison.OrdinalIgnoreCase) || Port.StartsWith("IP_", StringComparison.OrdinalIgnoreCase) || Port.Contains("\\\\", StringComparison.Ordinal) => "Network",
        _ when Port.StartsWith("COM", StringComparison.OrdinalIgnoreCase) => "Serial",
        _ when Port.StartsWith("LPT", StringComparison.OrdinalIgnoreCase) => "Parallel",
        _ when Port.StartsWith("PORTPROMPT", StringComparison.OrdinalIgnoreCase) || Port.Equals("FILE:", StringComparison.OrdinalIgnoreCase) => "File",
        _ => Port,
    };
}

/// <summary>One counter's receipt printer.</summary>
/// <param name="Method">See <see cref="ReceiptPrintMethod"/>. Defaults to ESC/POS.</param>
public sealed record ReceiptPrinterSettings(int CounterId, string CounterName, string PrinterName, int PaperMm,
    ReceiptPrintMethod Method = ReceiptPrintMethod.EscPos);

/// <summary>What goes on a receipt, above and below the item lines.</summary>
public sealed record ReceiptBranding(IReadOnlyList<string> Header, IReadOnlyList<string>? Footer = null, ReceiptLogo? Logo = null);

public static class TestReceipt
{
    /// <summary>The test print. It shows two things: whether the printer works at all, and how many
    /// characters fit a line. The ruler near the end is the check — count the digits, and if only part
    /// of it comes out the paper is narrower than it says.</summary>
    public static string Build(IReadOnlyList<string> header, string counterName, string printerName, DateTimeOffset localTime, int paperMm)
    {
        var cols = ReceiptText.Columns(paperMm);
        var r = new System.Text.StringBuilder();

        // Blank header lines are dropped; each remaining one is trimmed, wrapped to the line width
        // and centred by left padding, so a 10-character line on 32 columns gets 11 spaces.
        foreach (var raw in header.Where(h => !string.IsNullOrWhiteSpace(h)))
            foreach (var line in ReceiptText.Wrap(raw.Trim(), cols))
                r.AppendLine(new string(' ', (cols - line.Length) / 2) + line);

        r.AppendLine(new string('-', cols));
        r.AppendLine("TEST RECEIPT");
        r.AppendLine(Fit(counterName + " · " + printerName, cols));
        r.AppendLine(localTime.ToString("dd-MM-yyyy h:mm tt", System.Globalization.CultureInfo.GetCultureInfo("en-US")));
        r.AppendLine(new string('-', cols));
        r.AppendLine($"Paper: {paperMm} mm, {cols} a line");
        r.AppendLine("This must fit on one line:");
        r.AppendLine(Ruler(cols));
        r.AppendLine(new string('-', cols));
        return r.ToString();
    }

    /// <summary>
    /// Digits run 1 to 9, then 0, and repeat, so the last digit is the column count mod 10: width
    /// 12 gives 123456789012.
    /// </summary>
    public static string Ruler(int width) => new(Enumerable.Range(1, width).Select(i => (char)('0' + i % 10)).ToArray());

    /// <summary>
    /// A longer text is cut to width − 1 characters plus an ellipsis, so 40 characters on 32
    /// columns become 31 characters and "…".
    /// </summary>
    private static string Fit(string text, int width) => text.Length > width ? text[..(width - 1)] + "…" : text;
}
