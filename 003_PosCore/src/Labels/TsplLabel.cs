/*
 * Builds TSPL command text for one product tag. LabelLayout.For supplies the dot positions, and
 * this method emits the setup commands, the centred store and name TEXT lines, a Code 128 BARCODE,
 * the barcode number on the left, the price aligned right, and PRINT. Every command ends with CR
 * LF, and all numbers are formatted with the invariant culture.
 */
using System.Globalization;
using System.Text;

namespace Pos.Core.Labels;

/// <summary>Render the product tag in TSPL for generic thermal printers:
/// text, Code 128 as `BARCODE` and PRINT n, without Zebra ZPL.</summary>
public static class TsplLabel
{
    public static string Build(
        LabelContent label,
        int widthMm = 50,
        int heightMm = 30,
        int copies = 1,
        int dotsPerMm = 8,
        int offsetXDots = 0,
        int offsetYDots = 0)
    {
        // Copy counts outside 1 to 10000 throw before any text is built.
        if (copies is < 1 or > 10000)
        {
            throw new ArgumentOutOfRangeException(nameof(copies));
        }
        var width = widthMm * dotsPerMm;
        var height = heightMm * dotsPerMm;
        var layout = LabelLayout.For(label, width, height, dotsPerMm);
        var culture = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        // Line can be called here because a local function may be used before its declaration.
        Line(string.Create(culture, $"SIZE {widthMm} mm,{heightMm} mm"));
        sb.Append("GAP 2 mm,0 mm\r\nDIRECTION 1\r\nREFERENCE 0,0\r\nCLS\r\n");
        void  Line(string command) => sb.Append(command).Append("\r\n");

        // Offsets shift every position, and the clamp keeps the result on the label, between 0 and
        // width or height minus 1.
        int X(int x) => Math.Clamp(x + offsetXDots, 0, width - 1);
        int Y(int y) => Math.Clamp(y + offsetYDots, 0, height - 1);
        // Centring uses the fixed font width. With Left 32 and Inner 344, a 4-character name in
        // font 3 spans 64 dots and starts at 32 + 140 = 172.
        int Centre(string text, string font)
            => layout.Left + Math.Max(0, (layout.Inner - (text.Length * LabelLayout.Fonts[font].Width)) / 2);

        if (layout.Store is { } store)
        {
            Line(string.Create(culture, $"TEXT {X(Centre(store.Text, store.Font))},{Y(store.Y)},\"{store.Font}\",0,1,1,\"{Escape(store.Text)}\""));
        }
        var name = layout.Name;
        Line(string.Create(culture, $"TEXT {X(Centre(name.Text, name.Font))},{Y(name.Y)},\"{name.Font}\",0,1,1,\"{Escape(name.Text)}\""));
        Line(string.Create(culture, $"BARCODE {X(layout.BarX)},{Y(layout.BarY)},\"128\",{layout.BarHeight},0,0,{layout.Narrow},{layout.Narrow},\"{Escape(label.Barcode)}\""));
        Line(string.Create(culture, $"TEXT {X(layout.Left)},{Y(layout.NumberY)},\"{layout.NumberFont}\",0,1,1,\"{Escape(label.Barcode)}\""));
        // The price is aligned right: a 5-character price in font 3 spans 80 dots and starts at 32
        // + 344 - 80 = 296.
        var priceX = layout.Left + layout.Inner
            - ((layout.Price.Length * LabelLayout.Fonts[layout.PriceFont].Width));
        Line(string.Create(culture, $"TEXT {X(priceX)},{Y(layout.PriceY)},\"{layout.PriceFont}\",0,1,1,\"{Escape(layout.Price)}\""));
        Line(string.Create(culture, $"PRINT 1,{copies}"));
        return sb.ToString();
    }

    /// <summary>Number of Code 128 modules for the value; useful to validate scannability.</summary>
    public static int Code128Modules(string value) => Code128.Modules(value);

    /// <summary>
    /// Double quotes are replaced with the sequence shown so that they cannot end the quoted
    /// command argument early.
    /// </summary>
    static string Escape(string text) => text.Replace("\"", "\\[\"]", StringComparison.Ordinal);
}
