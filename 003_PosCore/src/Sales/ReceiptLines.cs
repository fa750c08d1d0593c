/*
 * Splits a printed document's text into ReceiptLine records and marks which ones print bold; these
 * lines feed the EscPos builders. Also stores a line's pack breakdown as delimited
 * invariant-culture text, and PackRows.Parse reads that text back into PackRow values.
 */
using Pos.Core.Settings;

namespace Pos.Core.Sales;
public static class ReceiptLines
{
    /// <summary>A printed document as lines, without the empty piece after the final line break.
    /// The first non-blank header line and every line starting with <paramref name="boldLine"/> are bold.</summary>
    public static IReadOnlyList<ReceiptLine> Mark(string text, IReadOnlyList<string> header, string boldLine)
    {
        // The last piece is always dropped, so the text must end with a line break. With "A" +
        // NewLine + "B" + NewLine, the pieces A, B and "" give two lines. Empty text gives no
        // lines.
        var lines = text.Split(Environment.NewLine);
        // Trimmed on both sides, so a centred, padded header line in the text still matches. If
        // every header line is blank this is null, and only the boldLine prefix makes a line bold.
        var firstHeader = header.FirstOrDefault(h => !string.IsNullOrWhiteSpace(h))?.Trim();
        // Every line is plain text; titles, barcodes and logos are never produced here.
        return [.. lines.Take(lines.Length - 1)
            .Select(l => new ReceiptLine(l, (firstHeader is not null && l.Trim() == firstHeader) || l.StartsWith(boldLine, StringComparison.Ordinal)))];
    }
}

/// <summary>One printed line. <paramref name="Kind"/> says how it prints — plain text, a centred
/// double-size title, a barcode or a logo; <paramref name="Logo"/> carries the raster image of a
/// logo line.</summary>
public sealed record ReceiptLine(string Text, bool Bold, ReceiptLineKind Kind = ReceiptLineKind.Text, ReceiptLogo? Logo = null)
{
    /// <summary>A line carrying the logo image.</summary>
    public static ReceiptLine ForLogo(ReceiptLogo logo) => new(string.Empty, false, ReceiptLineKind.Logo, logo);
}

/// <summary>One pack row of a line — a named pack, the price it sells for and how many.</summary>
public sealed record PackRow(string Name, decimal Price, int Count)
{
    /// <summary>
    /// Price at the time of sale times the count; for example, 12.50 × 3 = 37.50.
    /// </summary>
    public decimal Total => Price * Count;
}

/// <summary>Packs serialize as <c>Name|Price|Count;…</c> in the invariant culture, so stored amounts
/// keep the packs' prices at the time. Any malformed row makes the whole text parse as no rows.
/// Pack names containing the delimiters are lossy on round trip.</summary>
public static class PackRows
{
    /// <summary>
    /// Each part becomes Name|Price|Count, so ("Box", 12.50, 3) gives "Box|12.50|3", and parts are
    /// joined with ';'.
    /// </summary>
    public static string? Format(IEnumerable<(Catalog.PackLevel Level, int Count)> parts)
    {
        var text = string.Join(';',
            parts.Select(p => (FormattableString)$"{p.Level.Name}|{p.Level.Price}|{p.Count}")
                .Select(FormattableString.Invariant));
        // No parts give null, not an empty string; Parse treats both the same.
        return text.Length == 0 ? null : text;
    }

    public static IReadOnlyList<PackRow> Parse(string? text)
    {
        // Null, empty or blank text gives no rows.
        if (string.IsNullOrWhiteSpace(text)) { return []; }
        List<PackRow> rows = [];
        // Empty pieces are skipped, so a trailing or doubled ';' does not count as malformed.
        foreach (var part in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = part.Split('|');
            // A row needs exactly three fields, a non-empty name, a price in number style and a
            // positive whole count. One bad row discards everything, so "Box|12.50|3;Bag|x|1"
            // gives no rows.
            if (fields.Length != 3 || fields[0].Length == 0
                || !decimal.TryParse(fields[1], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var price)
                || !int.TryParse(fields[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var count) || count <= 0) { return []; }
            rows.Add(new PackRow(fields[0], price, count));
        }
        return rows;
    }
}
