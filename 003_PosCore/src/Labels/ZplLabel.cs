/*
 * Builds ZPL command text for the product tag and defines LabelLayout, the dot geometry that both
 * builders share. LabelLayout.For works from top to bottom: an optional store line, the name line,
 * then a barcode that fills the space above a bottom band holding the number and the price.
 * ZplLabel.Build wraps these fields in ^XA and ^XZ and lets ^FB blocks centre or right-align the
 * text instead of computing text widths.
 */
using System.Globalization;
using System.Text;

namespace Pos.Core.Labels;

/// <summary>Render the product tag in ZPL (Zebra). The store is printed as an optional header.</summary>
public static class ZplLabel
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
        if (copies is < 1 or > 10000)
        {
            throw new ArgumentOutOfRangeException(nameof(copies));
        }
        var width = widthMm * dotsPerMm;
        var height = heightMm * dotsPerMm;
        var layout = LabelLayout.For(label, width, height, dotsPerMm);
        var culture = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        void Line(string command) => sb.Append(command).Append('\n');

        int X(int x) => Math.Clamp(x + offsetXDots, 0, width - 1);
        int Y(int y) => Math.Clamp(y + offsetYDots, 0, height - 1);

        Line("^XA");
        // ^CI28 selects UTF-8 encoding for the field data.
        Line("^CI28");
        Line(string.Create(culture, $"^PW{width}"));
        Line(string.Create(culture, $"^LL{height}"));
        Line("^LH0,0");
        if (layout.Store is { } store)
        {
            // ^A0N scales the font to the layout height, with a width of three quarters of it (24
            // gives 18). ^FB makes a one-line block Inner dots wide, and C centres the text in it.
            Line(string.Create(culture, $"^FO{X(layout.Left)},{Y(store.Y)}^A0N,{store.Height},{store.Height * 3 / 4}^FB{layout.Inner},1,0,C,0^FD{Escape(store.Text)}^FS"));
        }
        Line(string.Create(culture, $"^FO{X(layout.Left)},{Y(layout.Name.Y)}^A0N,{layout.Name.Height},{layout.Name.Height * 3 / 4}^FB{layout.Inner},1,0,C,0^FD{Escape(layout.Name.Text)}^FS"));
        // ^BY sets the module width. ^BC draws Code 128 at BarHeight in automatic mode with no
        // interpretation line, because the number is printed on its own line below.
        Line(string.Create(culture, $"^FO{X(layout.BarX)},{Y(layout.BarY)}^BY{layout.Narrow}^BCN,{layout.BarHeight},N,N,N,A^FD{Escape(label.Barcode)}^FS"));
        Line(string.Create(culture, $"^FO{X(layout.Left)},{Y(layout.NumberY)}^A0N,{layout.NumberHeight},{layout.NumberHeight * 3 / 4}^FD{Escape(label.Barcode)}^FS"));
        Line(string.Create(culture, $"^FO{X(layout.Left)},{Y(layout.PriceY)}^A0N,{layout.PriceHeight},{layout.PriceHeight * 3 / 4}^FB{layout.Inner},1,0,R,0^FD{Escape(layout.Price)}^FS"));
        Line(string.Create(culture, $"^PQ{copies}"));
        Line("^XZ");
        return sb.ToString();
    }

    /// <summary>
    /// ^ and ~ start ZPL commands, so they become spaces inside field data.
    /// </summary>
    static string Escape(string text) => text.Replace('^', ' ').Replace('~', ' ');
}

/// <summary>Shared layout for ZPL/TSPL: scalable fonts with known metrics and a
/// centred Code 128 barcode (module 1 or 2 per available width).</summary>
public sealed record LabelLayout(
    int Left,
    int Inner,
    LabelLayout.TextLine? Store,
    LabelLayout.TextLine Name,
    int BarX,
    int BarY,
    int BarHeight,
    int Narrow,
    int NumberY,
    int NumberHeight,
    string NumberFont,
    int PriceY,
    int PriceHeight,
    string PriceFont,
    string Price)
{
    /// <summary>Font number → (monospace width, height) in dots (TSPL/ZPL).</summary>
    public static readonly IReadOnlyDictionary<string, (int Width, int Height)> Fonts =
        new Dictionary<string, (int, int)>
        {
            ["1"] = (8, 12),
            ["2"] = (12, 20),
            ["3"] = (16, 24),
            ["4"] = (24, 32),
            ["5"] = (32, 48)
        };

    public sealed record TextLine(string Text, string Font, int Y, int Height);

    public static LabelLayout For(LabelContent label, int width, int height, int dotsPerMm)
    {
        // At 8 dots per mm on a 50 mm label: margin 16, left 32, inner 400 - 32 - 24 = 344, gap 8,
        // topGap 12.
        var margin = 2 * dotsPerMm;
        var left = 4 * dotsPerMm;
        var inner = width - left - (3 * dotsPerMm);
        // Gap between lines, scaled with the print density.
        var gap = dotsPerMm;
        var topGap = dotsPerMm * 3 / 2;

        // Text lines top to bottom; barcode fills until below the number and any price.
        var y = margin;
        TextLine? store = null;
        if (!string.IsNullOrWhiteSpace(label.Store))
        {
            store = new TextLine(Fit(label.Store.Trim(), "2", inner), "2", y, Fonts["2"].Height);
            y += Fonts["2"].Height + gap;
        }
        // Font 3 is used only if the trimmed name fits Inner at 16 dots per character, which
        // allows 21 characters by default. Otherwise font 2 is used, and Fit truncates whatever
        // still overflows.
        var nameFont = label.Name.Trim().Length * Fonts["3"].Width <= inner ? "3" : "2";
        var name = new TextLine(Fit(label.Name.Trim(), nameFont, inner), nameFont, y, Fonts[nameFont].Height);
        y += Fonts[nameFont].Height + topGap;

        // Number and price share a band at the bottom. The barcode remains legible,
        // but the number and price are scaled down together to avoid cropping
        // when the text is longer than the traditional label.
        var numberFont = label.Barcode.Length * Fonts["2"].Width
            + (label.Price.Length * Fonts["3"].Width) > inner - dotsPerMm
            ? "1" : "2";
        // A 13-digit number at 12 dots plus a 5-character price at 16 dots needs 236 dots, which
        // is within 336 (Inner minus 1 mm), so the fonts stay at 2 and 3. Wider text drops both
        // fonts to 1 and 2.
        var priceFont = numberFont == "1" ? "2" : "3";
        // tail is the top of the bottom band: 240 - 16 - 24 = 200 for a 30 mm label.
        var tail = height - margin - Fonts[priceFont].Height;
        // With a store line, y is 80, giving 200 - 12 - 80 = 108 dots. The height never drops
        // below 5 mm.
        var barHeight = Math.Max(5 * dotsPerMm, tail - topGap - y);
        var modules = Code128.Modules(label.Barcode);
        var narrow = modules * 2 <= inner ? 2 : 1;
        var barX = left + Math.Max(0, (inner - (modules * narrow)) / 2);
        // The number is bottom-aligned with the price: 200 + (24 - 20) = 204.
        var numberY = tail + (Fonts[priceFont].Height - Fonts[numberFont].Height);
        return new LabelLayout(left, inner, store, name,
            barX, y, barHeight, narrow,
            numberY, Fonts[numberFont].Height, numberFont,
            tail, Fonts[priceFont].Height, priceFont,
            Fit(label.Price, priceFont, inner / 2));
    }

    /// <summary>Truncates the text if it does not fit in the width with the given font.</summary>
    public static string Fit(string text, string font, int width)
    {
        // At least one character is always kept. Longer text is cut at the end, so an Inner of 344
        // in font 2 keeps 28 characters.
        var max = Math.Max(1, width / Fonts[font].Width);
        return text.Length > max ? text[..max] : text;
    }
}
