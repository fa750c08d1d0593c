/*
 * Picks a label printer's command language from its name, keeps print offsets to a grid of
 * half-millimetre steps, and turns a label into printer bytes. TestLabel builds a fixed sample
 * label and sends it through LabelRules.Commands with the saved settings, so a test print uses the
 * same language and offsets as a real label.
 */
using System.Globalization;
using System.Text;
using Pos.Core.Labels;

namespace Pos.Core.Settings;

/// <summary>A label printer speaks TSPL or ZPL, never ESC/POS. Which one depends on the <b>printer, not
/// the size</b>.</summary>
public static class LabelRules
{
    public const decimal OffsetMin = -3, OffsetMax = 3, OffsetStep = 0.5M;

    /// <summary>
    /// A name containing "zebra" or "zdesigner", in any case, gives ZPL; anything else, including
    /// null or an empty name, gives TSPL.
    /// </summary>
    public static LabelLanguage LanguageFor(string? printerName)
    {
        var n = printerName ?? "";
        return n.Contains("zebra", StringComparison.OrdinalIgnoreCase) || n.Contains("zdesigner", StringComparison.OrdinalIgnoreCase)
            ? LabelLanguage.Zpl : LabelLanguage.Tspl;
    }

    /// <summary>
    /// Accepts -3 to 3 mm in steps of 0.5: 1.5 passes, 1.2 fails on the remainder, and 3.5 fails on
    /// the range.
    /// </summary>
    public static bool IsOffset(decimal mm) => mm >= OffsetMin && mm <= OffsetMax && mm % OffsetStep == 0;

    public static string FormatOffset(decimal mm) =>
        mm == 0 ? "0 mm" : (mm > 0 ? "+" : "−") + Math.Abs(mm).ToString("0.#", CultureInfo.InvariantCulture) + " mm";

    /// <summary>The label in the printer's language: ZPL for a Zebra, TSPL otherwise. Offsets are in
    /// millimetres, at 8 dots a millimetre.</summary>
    public static byte[] Commands(LabelContent label, LabelSize size, LabelLanguage language, decimal offsetXMm, decimal offsetYMm, int copies = 1)
    {
        // At 8 dots a millimetre a valid offset is a whole multiple of 4 dots, so rounding only
        // changes values off the grid: 1.5 mm gives 12 dots and -0.5 mm gives -4.
        var ox = (int)Math.Round(offsetXMm * 8);
        var oy = (int)Math.Round(offsetYMm * 8);
        return language == LabelLanguage.Zpl
            ? Encoding.UTF8.GetBytes(ZplLabel.Build(label, size.WidthMm, size.HeightMm, copies, 8, ox, oy))
            : Encoding.ASCII.GetBytes(TsplLabel.Build(label, size.WidthMm, size.HeightMm, copies, 8, ox, oy));
    }
}

/// <summary>The test label: a sample product label carrying the store's name.</summary>
public static class TestLabel
{
    public static LabelContent Sample(string storeName) => new(storeName, "Cotton T-Shirt, Large", "POS00000125", "Rs 1,450");

    /// <summary>The test label in TSPL, without offsets.</summary>
    public static string Tspl(string storeName, LabelSize size) =>
        TsplLabel.Build(Sample(storeName), size.WidthMm, size.HeightMm, 1, 8, 0, 0);

    /// <summary>What actually goes to the printer: same label, but in the language the printer
    /// speaks and with its offsets.</summary>
    public static byte[] Commands(string storeName, LabelPrinterSettings settings) =>
        LabelRules.Commands(Sample(storeName), LabelSizes.Find(settings.SizeId), settings.Language, settings.OffsetXMm, settings.OffsetYMm);
}
