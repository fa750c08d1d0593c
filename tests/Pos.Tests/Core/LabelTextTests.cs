/*
 * Checks label printing: LabelLayout places the store, name, barcode, number and price in dots,
 * and ZplLabel and TsplLabel write that layout as ZPL or TSPL commands. LabelRules picks the
 * language, checks offsets and produces the command bytes with offsets applied.
 */
using System.Text;
using Pos.Core.Labels;
using Pos.Core.Settings;
using Xunit;

namespace Pos.Tests.Core;

public class LabelTextTests
{
    private static readonly LabelContent Sample = TestLabel.Sample("Corner Shop"); // "Cotton T-Shirt, Large", POS00000125, "Rs 1,450"

    // 50 × 30 mm at 8 dots: left 32, inner 344; store at 16, name (21 chars fit font 3) at 44, barcode at 80,
    // 108 high, module 2 (123 modules), centred at 32 + (344 - 246) / 2 = 81; number and price share the band at 200.
    [Fact]
    public void Zpl_label_places_store_name_barcode_number_and_price()
    {
        Assert.Equal(
            "^XA\n^CI28\n^PW400\n^LL240\n^LH0,0\n" +
            "^FO32,16^A0N,20,15^FB344,1,0,C,0^FDCorner Shop^FS\n" +
            "^FO32,44^A0N,24,18^FB344,1,0,C,0^FDCotton T-Shirt, Large^FS\n" +
            "^FO81,80^BY2^BCN,108,N,N,N,A^FDPOS00000125^FS\n" +
            "^FO32,204^A0N,20,15^FDPOS00000125^FS\n" +
            "^FO32,200^A0N,24,18^FB344,1,0,R,0^FDRs 1,450^FS\n" +
            "^PQ1\n^XZ\n",
            ZplLabel.Build(Sample));
    }

    /// <summary>
    /// Text is centred using a fixed character width. The 11-character store name in font 2 starts
    /// at 32 + (344 − 11 × 12) / 2 = 138, and the name in font 3 at 32 + (344 − 21 × 16) / 2 = 36.
    /// The 8-character price ends at the right edge: 376 − 8 × 16 = 248.
    /// </summary>
    [Fact]
    public void Tspl_label_centres_text_by_font_width_and_right_aligns_the_price()
    {
        Assert.Equal(
            "SIZE 50 mm,30 mm\r\nGAP 2 mm,0 mm\r\nDIRECTION 1\r\nREFERENCE 0,0\r\nCLS\r\n" +
            "TEXT 138,16,\"2\",0,1,1,\"Corner Shop\"\r\n" +
            "TEXT 36,44,\"3\",0,1,1,\"Cotton T-Shirt, Large\"\r\n" +
            "BARCODE 81,80,\"128\",108,0,0,2,2,\"POS00000125\"\r\n" +
            "TEXT 32,204,\"2\",0,1,1,\"POS00000125\"\r\n" +
            "TEXT 248,200,\"3\",0,1,1,\"Rs 1,450\"\r\n" +
            "PRINT 1,3\r\n",
            TsplLabel.Build(Sample, copies: 3));
    }

    [Fact]
    public void Without_a_store_the_name_moves_up_and_a_long_name_drops_a_font_size_and_is_cut()
    {
        // At 38 characters, the name cannot fit in font 3, so it drops to font 2 and takes the
        // store's row at 16.
        var label = new LabelContent(null, "Cotton T-Shirt, Large, Navy Blue, Slim", "4006381333931", "Rs 950");
        var layout = LabelLayout.For(label, 400, 240, 8);

        Assert.Null(layout.Store);
        Assert.Equal(("Cotton T-Shirt, Large, Navy ", "2", 16) /* 344 / 12 = 28 characters */, (layout.Name.Text, layout.Name.Font, layout.Name.Y));
        Assert.DoesNotContain("Corner", ZplLabel.Build(label));
    }

    [Fact]
    public void Command_characters_in_field_data_are_neutralised()
    {
        // ZPL turns ^ and ~ into spaces, while TSPL writes a double quote as \["].
        var label = new LabelContent("A^B~C", "12\" Ruler", "ABC", "Rs 50");
        Assert.Contains("^FDA B C^FS", ZplLabel.Build(label));
        Assert.Contains("\"12\\[\"] Ruler\"", TsplLabel.Build(label));
    }

    /// <summary>
    /// Both languages accept only 1 to 10,000 copies.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(10_001)]
    public void Copies_are_one_to_ten_thousand(int copies)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => ZplLabel.Build(Sample, copies: copies));
        Assert.Throws<ArgumentOutOfRangeException>(() => TsplLabel.Build(Sample, copies: copies));
    }

    [Theory]
    [InlineData("Zebra ZD220", LabelLanguage.Zpl)]
    [InlineData("ZDesigner GK420d", LabelLanguage.Zpl)]
    [InlineData("TSC TE244", LabelLanguage.Tspl)]
    [InlineData(null, LabelLanguage.Tspl)]
    public void Language_follows_the_printer_name(string? printer, LabelLanguage expected) =>
        Assert.Equal(expected, LabelRules.LanguageFor(printer));

    /// <summary>
    /// Valid offsets are multiples of 0.5 mm from −3 to +3. Formatting gives every non-zero value a
    /// sign, using a true minus, even when the value is invalid.
    /// </summary>
    [Theory]
    [InlineData(1.5, true, "+1.5 mm")]
    [InlineData(-3, true, "−3 mm")]
    [InlineData(0, true, "0 mm")]
    [InlineData(1.2, false, "+1.2 mm")]
    [InlineData(3.5, false, "+3.5 mm")]
    public void Offsets_are_half_millimetre_steps_within_three(double mm, bool valid, string text)
    {
        Assert.Equal(valid, LabelRules.IsOffset((decimal)mm));
        Assert.Equal(text, LabelRules.FormatOffset((decimal)mm));
    }

    [Fact]
    public void Commands_pick_the_language_and_shift_by_eight_dots_a_millimetre()
    {
        // An unknown size id falls back to the 50x30 label.
        var size = LabelSizes.Find("unknown");
        Assert.Equal("50x30", size.Id);

        // Offsets convert at 8 dots a millimetre: +1.5 mm is 12 dots right and −0.5 mm is 4 dots
        // up, so the store line moves from 32,16 to 44,12.
        var zpl = Encoding.UTF8.GetString(LabelRules.Commands(Sample, size, LabelLanguage.Zpl, 1.5m, -0.5m));
        Assert.Contains("^FO93,76^BY2", zpl);            // 81 + 12, 80 - 4
        Assert.Contains("^FO44,12^A0N,20,15", zpl);

        var tspl = Encoding.ASCII.GetString(TestLabel.Commands("Corner Shop",
            new LabelPrinterSettings(1, "Counter 1", "TSC", "38x25", true, LabelLanguage.Tspl, -3m, 0m)));
        Assert.StartsWith("SIZE 38 mm,25 mm\r\n", tspl);
        Assert.Contains("TEXT 8,", tspl);                 // the number, 32 - 24
        // Index 5 is the store line, which follows the five setup commands.
        Assert.StartsWith("^FO0,16^", ZplLabel.Build(Sample, offsetXDots: -40).Split('\n')[5]); // clamped to the edge
    }
}
