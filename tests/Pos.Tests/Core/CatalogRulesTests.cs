/*
 * Covers product entry: ProductRules.Validate trims and parses a ProductDraft's text fields into a
 * product or a field-keyed error map, and ValidatePacks does the same for box and strip sizes.
 * PackSizes turns those sizes into levels that split and price tablet counts. Barcodes normalises
 * scanned GS1 and GTIN-14 forms, sorts codes into store, maker and invalid kinds, and formats
 * store codes. Plain and Strips are valid starting drafts that single tests alter with 'with'
 * expressions.
 */
using Pos.Core.Catalog;
using Xunit;

namespace Pos.Tests.Core;

public class CatalogRulesTests
{
    /// <summary>
    /// The padded name and the 'Rs' prefix on the price are both accepted, and the built product
    /// has them removed.
    /// </summary>
    private static readonly ProductDraft Plain = new()
    {
        Name = "  Panadol  ", Barcode = "4006381333931", CategoryId = 1, PriceText = "Rs 370", CostText = "300", LowStockText = "5",
    };

    /// <summary>
    /// Three strips of ten tablets for 300 a box. Both pack barcodes pass the maker check in
    /// Check_sorts_codes_into_kinds.
    /// </summary>
    private static readonly PackDraft Strips = new()
    {
        PerBoxText = "3", TabletsPerStripText = "10", BoxPriceText = "300", BoxBarcode = "96385074", StripBarcode = "04252614",
    };

    [Fact]
    public void Valid_product_is_built_with_its_maker_barcode()
    {
        var (product, errors) = ProductRules.Validate(Plain);
        Assert.Empty(errors);
        Assert.Equal(("Panadol", "4006381333931", BarcodeKind.Maker, 370m, 300m, 5m),
            (product!.Name, product.Barcode, product.BarcodeKind, product.Price, product.Cost, product.LowStockLevel));
    }

    /// <summary>
    /// Every bad field is reported in one result rather than stopping at the first. A typed 'POS'
    /// code with no matching generated StoreBarcode is refused, the unset category is reported, and
    /// a million in opening stock is over the 999,999 limit.
    /// </summary>
    [Fact]
    public void Validate_reports_every_wrong_field_in_one_pass()
    {
        var (product, errors) = ProductRules.Validate(new ProductDraft
        {
            Name = " ", Barcode = "POS00000001", PriceText = "0", CostText = "-5", LowStockText = "x",
            OpeningStockText = "1000000", GenericNameText = new string('g', 81), RackText = new string('r', 21),
        });

        Assert.Null(product);
        Assert.Equal(new Dictionary<ProductField, string>
        {
            [ProductField.Name] = ProductRules.NameRequired,
            [ProductField.Barcode] = ProductRules.StoreBarcodeTyped,
            [ProductField.Category] = ProductRules.CategoryRequired,
            [ProductField.Price] = ProductRules.PriceNotPositive,
            [ProductField.Cost] = ProductRules.CostNotANumber,
            [ProductField.LowStockLevel] = ProductRules.LowStockNotANumber,
            [ProductField.OpeningStock] = "Enter a quantity of 999,999 or less",
            [ProductField.GenericName] = ProductRules.GenericNameTooLong,
            [ProductField.RackLocation] = ProductRules.RackTooLong,
        }, errors);
    }

    /// <summary>
    /// An empty price counts as not positive rather than as not a number. Three decimal places are
    /// rejected as not a number, and ten million is too high.
    /// </summary>
    [Theory]
    [InlineData("", ProductRules.PriceNotPositive)]
    [InlineData("abc", ProductRules.PriceNotANumber)]
    [InlineData("1.234", ProductRules.PriceNotANumber)]
    [InlineData("10000000", ProductRules.PriceTooHigh)]
    public void Price_errors(string price, string message) =>
        Assert.Equal(message, ProductRules.Validate(Plain with { PriceText = price }).Errors[ProductField.Price]);

    [Fact]
    public void Barcodes_a_store_code_is_kept_only_when_generated_and_a_wrong_check_digit_only_warns()
    {
        // A store-format code is kept as a store barcode only when it equals the generated
        // StoreBarcode. Typed on its own, it is refused, as the previous test shows.
        var store = ProductRules.Validate(Plain with { Barcode = "POS00000042", StoreBarcode = "POS00000042" }).Product!;
        Assert.Equal(BarcodeKind.Store, store.BarcodeKind);

        // A wrong check digit still saves the product with a maker code. BarcodeWarning only
        // reports it, and it stays silent when the trimmed input matches the trusted code.
        var doubtful = ProductRules.Validate(Plain with { Barcode = "4006381333932" }).Product!;
        Assert.Equal(BarcodeKind.Maker, doubtful.BarcodeKind);
        Assert.Equal(ProductRules.CheckDigitLooksWrong, ProductRules.BarcodeWarning("4006381333932"));
        Assert.Null(ProductRules.BarcodeWarning(" 4006381333932 ", trusted: "4006381333932"));
        Assert.Null(ProductRules.BarcodeWarning("4006381333931"));

        // A maker code may not contain a space.
        Assert.Equal(ProductRules.NotAMakerBarcode,
            ProductRules.Validate(Plain with { Barcode = "has a space" }).Errors[ProductField.Barcode]);
    }

    [Fact]
    public void Pack_product_sells_per_tablet_and_restates_cost_and_low_stock()
    {
        // With the price left empty, the price is worked out from the box price. The cost and low
        // stock, typed per box, are restated per tablet.
        var (product, errors) = ProductRules.Validate(Plain with { PriceText = "", CostText = "225", LowStockText = "2", Packs = Strips });

        Assert.Empty(errors);
        Assert.Equal(10m, product!.Price);        // 300 a box of 3 strips of 10, worked out down to the tablet
        Assert.Equal(7.5m, product.Cost);         // 225 a box over 30 tablets
        Assert.Equal(60m, product.LowStockLevel); // 2 boxes
        Assert.Equal(["Box", "Strip", "Tablet"], product.Packs!.Levels.Select(l => l.Name));
    }

    [Fact]
    public void Pack_barcodes_may_not_clash_with_the_main_one_or_each_other()
    {
        // The box code is trimmed before it is compared, so a leading space still clashes with the
        // main barcode, and no product is built.
        var sameAsMain = ProductRules.Validate(Plain with { Packs = Strips with { BoxBarcode = " 4006381333931" } });
        Assert.Equal(ProductRules.BoxSameAsMain, sameAsMain.Errors[ProductField.PackBoxBarcode]);
        Assert.Null(sameAsMain.Product);

        // Reusing the box code on the strip is reported on the strip field, and the message names
        // the level that already holds it.
        var boxIsStrip = ProductRules.Validate(Plain with { Packs = Strips with { StripBarcode = "96385074" } });
        Assert.Equal(ProductRules.AlreadyUsedBy("Box"), boxIsStrip.Errors[ProductField.PackStripBarcode]);
        Assert.Null(boxIsStrip.Product);
    }

    /// <summary>
    /// Each row has one fault and expects only that error. Boxes of 1 with no tablets per strip are
    /// refused, and so are tablets per strip with no box count. 101 strips of 100 tablets is also
    /// refused on the box field.
    /// </summary>
    [Theory]
    [InlineData("1", "", "300", "", ProductField.PackPerBox, ProductRules.PerBoxInvalid)]
    [InlineData("", "10", "300", "", ProductField.PackPerBox, ProductRules.PerBoxStripsInvalid)]
    [InlineData("101", "100", "300", "", ProductField.PackPerBox, ProductRules.PerBoxStripsInvalid)]
    [InlineData("3", "1", "300", "", ProductField.PackPerStrip, ProductRules.PerStripInvalid)]
    [InlineData("3", "10", "0", "", ProductField.PackBoxPrice, ProductRules.BoxPriceInvalid)]
    [InlineData("3", "10", "300", "-1", ProductField.PackTabletPrice, ProductRules.PackPriceInvalid)]
    public void Pack_entry_errors(string perBox, string perStrip, string boxPrice, string tabletPrice, ProductField field, string message)
    {
        // ValidatePacks writes into the caller's dictionary and returns null when any check fails.
        var errors = new Dictionary<ProductField, string>();
        var packs = ProductRules.ValidatePacks(new PackDraft
        {
            PerBoxText = perBox, TabletsPerStripText = perStrip, BoxPriceText = boxPrice, TabletPriceText = tabletPrice,
        }, errors);

        Assert.Null(packs);
        Assert.Equal(KeyValuePair.Create(field, message), Assert.Single(errors));
    }

    /// <summary>
    /// Empty means zero stock. Commas are allowed, but decimals and a ten-digit number are not, and
    /// a failure leaves 0.
    /// </summary>
    [Theory]
    [InlineData("", true, 0)]
    [InlineData("000", true, 0)]
    [InlineData("1,250", true, 1250)]
    [InlineData("12.5", false, 0)]
    [InlineData("1234567890", false, 0)]
    public void Opening_stock_is_a_whole_number(string text, bool ok, int quantity)
    {
        Assert.Equal(ok, ProductRules.TryParseOpeningStock(text, out var parsed));
        Assert.Equal(quantity, parsed);
    }

    [Fact]
    public void Tablets_split_into_whole_packs_biggest_first_and_are_priced_by_the_split()
    {
        var packs = PackSizes.Build(10, 3, 270m, 95m, null); // box 30 at 270, strip 10 at 95, tablet worked out: 10

        // 47 tablets split as 30 + 10 + 7, priced 270 + 95 + 7 × 10 = 435. A negative count splits
        // into nothing. The strip is the level that one scan adds.
        Assert.Equal([("Box", 1), ("Strip", 1), ("Tablet", 7)], packs.Split(47).Select(p => (p.Level.Name, p.Count)));
        Assert.Equal(270m + 95m + 70m, packs.PriceOf(47));
        Assert.Empty(packs.Split(-5));
        Assert.Equal("Strip", packs.ScanLevel.Name);
    }

    [Fact]
    public void Build_works_untyped_prices_out_from_the_level_above_rounding_up()
    {
        // Only a count of 3 and a price of 100 are given, so the smallest level costs 100 / 3 =
        // 33.33, rounded up to 34, and is marked as not typed.
        var loose = PackSizes.Build(null, 3, 100m, null, null);
        Assert.Equal((34m, false), (loose.Smallest.Price, loose.Smallest.PriceTyped));
        Assert.Equal("Tablet", PackSizes.Build(null, 3, 100m, null, null, smallest: "Pill").Smallest.Name);
    }

    [Fact]
    public void A_box_of_one_strip_counts_in_strips()
    {
        // With one strip per box, no box level appears in the split: 25 tablets become 2 strips of
        // 10 and 5 tablets.
        var packs = PackSizes.Build(10, 1, 50m, null, null);
        Assert.True(packs.BoxIsOneStrip);
        Assert.Equal([("Strip", 2), ("Tablet", 5)], packs.Split(25).Select(p => (p.Level.Name, p.Count)));
    }

    /// <summary>
    /// The count is written with thousands separators, followed by the level in lower case and
    /// pluralised, so box becomes boxes.
    /// </summary>
    [Theory]
    [InlineData(1, "Box", "1 box")]
    [InlineData(2, "Box", "2 boxes")]
    [InlineData(1250, "Tablet", "1,250 tablets")]
    public void Words(int count, string level, string expected) => Assert.Equal(expected, PackSizes.Words(count, level));

    /// <summary>
    /// Reads GS1 application identifier 01 with or without brackets, and ends the GTIN at the group
    /// separator before the next identifier. A GTIN-14 drops its leading zero to give 13 digits.
    /// Without a separator, trailing text leaves the whole code unchanged. Input that is only
    /// spaces and separators gives null.
    /// </summary>
    [Theory]
    [InlineData(" (01)00012345678905 ", "0012345678905")]
    [InlineData("0100012345678905\u001D10ABC", "0012345678905")]
    [InlineData("0100012345678905ABC", "0100012345678905ABC")]
    [InlineData("00012345678905", "0012345678905")]
    [InlineData("\u001D ", null)]
    public void Normalize_reads_gs1_and_gtin14_forms(string code, string? expected) =>
        Assert.Equal(expected, Barcodes.Normalize(code));

    /// <summary>
    /// Letters, digits and hyphens count as a maker code. A space or a 33-character code does not.
    /// </summary>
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

    /// <summary>
    /// Store numbers run from 1 to 99,999,999, zero-padded to eight digits after 'POS'. ExpandUpcE
    /// turns the 8-digit short form into 12 digits.
    /// </summary>
    [Fact]
    public void Store_barcodes_run_from_one_to_eight_nines()
    {
        Assert.Equal("POS00000042", Barcodes.FormatStore(42));
        Assert.Throws<ArgumentOutOfRangeException>(() => Barcodes.FormatStore(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => Barcodes.FormatStore(100_000_000));
        Assert.Equal("012345000065", Barcodes.ExpandUpcE("01234565"));
    }
}
