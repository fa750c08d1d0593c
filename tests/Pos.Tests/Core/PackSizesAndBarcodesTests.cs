using Pos.Core.Catalog;
using Xunit;

namespace Pos.Tests.Core;

public class PackSizesAndBarcodesTests
{
    [Fact]
    public void Tablets_split_into_whole_packs_biggest_first_and_are_priced_by_the_split()
    {
        var packs = PackSizes.Build(10, 3, 270m, 95m, null); // box 30 at 270, strip 10 at 95, tablet worked out: 10

        Assert.Equal([("Box", 1), ("Strip", 1), ("Tablet", 7)], packs.Split(47).Select(p => (p.Level.Name, p.Count)));
        Assert.Equal(270m + 95m + 70m, packs.PriceOf(47));
        Assert.Empty(packs.Split(-5));
        Assert.Equal("Strip", packs.ScanLevel.Name);
    }

    [Fact]
    public void Build_works_untyped_prices_out_from_the_level_above_rounding_up()
    {
        var loose = PackSizes.Build(null, 3, 100m, null, null);
        Assert.Equal((34m, false), (loose.Smallest.Price, loose.Smallest.PriceTyped));
        Assert.Equal("Tablet", PackSizes.Build(null, 3, 100m, null, null, smallest: "Pill").Smallest.Name);
    }

    [Fact]
    public void A_box_of_one_strip_counts_in_strips()
    {
        var packs = PackSizes.Build(10, 1, 50m, null, null);
        Assert.True(packs.BoxIsOneStrip);
        Assert.Equal([("Strip", 2), ("Tablet", 5)], packs.Split(25).Select(p => (p.Level.Name, p.Count)));
    }

    [Theory]
    [InlineData(1, "Box", "1 box")]
    [InlineData(2, "Box", "2 boxes")]
    [InlineData(1250, "Tablet", "1,250 tablets")]
    public void Words(int count, string level, string expected) => Assert.Equal(expected, PackSizes.Words(count, level));

    [Theory]
    [InlineData(" (01)00012345678905 ", "0012345678905")]
    [InlineData("0100012345678905\u001D10ABC", "0012345678905")]
    [InlineData("0100012345678905ABC", "0100012345678905ABC")]
    [InlineData("00012345678905", "0012345678905")]
    [InlineData("\u001D ", null)]
    public void Normalize_reads_gs1_and_gtin14_forms(string code, string? expected) =>
        Assert.Equal(expected, Barcodes.Normalize(code));

    [Theory]
    [InlineData("", BarcodeCheck.Empty)]
    [InlineData("POS00000042", BarcodeCheck.StoreFormat)]
    [InlineData("4006381333931", BarcodeCheck.ValidMaker)]
    [InlineData("4006381333932", BarcodeCheck.CheckDigitWrong)]
    [InlineData("96385074", BarcodeCheck.ValidMaker)]
    [InlineData("04252614", BarcodeCheck.ValidMaker)]   // only valid as UPC-E, expanded to 042100005264
    [InlineData("04252615", BarcodeCheck.CheckDigitWrong)]
    [InlineData("ABC-123", BarcodeCheck.ValidMaker)]
    [InlineData("ABC 123", BarcodeCheck.NotAMakerBarcode)]
    [InlineData("123456789012345678901234567890123", BarcodeCheck.NotAMakerBarcode)]
    public void Check_sorts_codes_into_kinds(string code, BarcodeCheck expected) => Assert.Equal(expected, Barcodes.Check(code));

    [Fact]
    public void Store_barcodes_run_from_one_to_eight_nines()
    {
        Assert.Equal("POS00000042", Barcodes.FormatStore(42));
        Assert.Throws<ArgumentOutOfRangeException>(() => Barcodes.FormatStore(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => Barcodes.FormatStore(100_000_000));
        Assert.Equal("012345000065", Barcodes.ExpandUpcE("01234565"));
    }
}
