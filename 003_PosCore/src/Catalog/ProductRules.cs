/*
 * Validates the text of a product form field by field, then either builds a ValidProduct or
 * returns a map from each failing ProductField to the message shown beside it. Validate runs every
 * check instead of stopping at the first, so all wrong fields come back in one pass. The amount,
 * whole-number, opening-stock and barcode readers below report failure through their return values
 * rather than by throwing. When the form carries a pack structure, ValidatePacks writes its errors
 * into the same dictionary. On success, price, cost and low-stock level are then restated for the
 * smallest selling unit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pos.Core.Inventory;

namespace Pos.Core.Catalog;

/// <summary>
/// Everything needed to validate product form inputs.
///
/// Prices, costs and stock quantities are validated here and nowhere else. The
/// UI does not keep its own copy of the rules, so the wording a shopkeeper sees
/// is always the same wording, and the same rule can never be relaxed in two
/// different ways.
///
/// A product is only saved through <see cref="ProductRules.Validate"/>. A row
/// does not exist with a negative or impossibly high price, a malformed barcode
/// or a stock figure that cannot be read back.
/// </summary>
public sealed record ValidProduct(
    string Name,
    string Barcode,
    BarcodeKind? BarcodeKind,
    int CategoryId,
    ProductUnit Unit,
    decimal Price,
    decimal? Cost,
    decimal? LowStockLevel,
    bool TrackExpiry = false,
    int OpeningStock = 0,
    PackSizes? Packs = null,
    string? GenericName = null,
    string? RackLocation = null);

/// <summary>
/// Stateless, so every member can be called in any order and from any thread; the message constants
/// are the exact strings placed in the error dictionaries.
/// </summary>
public static class ProductRules
{
    /// <summary>
    /// Shown both for a price of zero or below and for a blank Price box, since a blank box is read
    /// as no price at all.
    /// </summary>
    public const string PriceNotPositive = "Selling price must be greater than zero";

    /// <summary>
    /// The check digit at the end of the barcode does not match the rest of
    /// it.
    /// </summary>
    public const string CheckDigitWrong =
        "This barcode's check digit is wrong. Scan it again or check the number.";

    /// <summary>
    /// The warning <see cref="BarcodeWarning"/> gives for a barcode whose check
    /// digit does not match. It says how to find out rather than just saying wrong.
    /// </summary>
    public const string CheckDigitLooksWrong =
        "This barcode's number looks wrong. Check it against the box, or scan it.";

    /// <summary>
    /// The box barcode is the one already on the card.
    /// </summary>
    public const string BoxSameAsMain = "This is the strip's barcode. Leave Box barcode empty if the box has the same code.";

    public const string NameRequired = "Enter the product name";
    /// <summary>
    /// Matches the literal 120 that Validate compares the trimmed name against.
    /// </summary>
    public const string NameTooLong = "Use 120 characters or fewer";
    public const string CategoryRequired = "Choose a category";
    /// <summary>
    /// Set by the default branch of the barcode switch, so it covers every check result that
    /// Validate does not handle by name.
    /// </summary>
    public const string NotAMakerBarcode =
        "Use a barcode of 32 characters or fewer, without spaces, or generate a store barcode.";
    /// <summary>
    /// Set when a code in store format does not equal the draft's StoreBarcode.
    /// </summary>
    public const string StoreBarcodeTyped = "Store barcodes come only from Generate barcode.";
    public const string PriceNotANumber = "Enter the price in rupees, for example 370";
    public const string PriceTooHigh = "Selling price is too high";
    public const string CostNotANumber  = "Enter the cost in rupees, or leave it empty";
    public const string CostTooHigh = "Purchase cost is too high";
    public const string LowStockNotANumber =
        "Enter 0 or more, or leave it empty for no warning";

    /// <summary>
    /// The biggest number of units one pack (or the box above it) can hold. A
    /// pack of a thousand tablets is far past any real strip or bottle.
    /// </summary>
    public const int MaxPerPack = 1_000;

    /// <summary>The box-count error, used when a strip is set as well so the same
    /// field can say what a box actually means there.</summary>
    public const string PerBoxInvalid = "Enter how many the box holds: 2 to 1,000";
    /// <summary>
    /// Needed because the count has a lower limit of 1 when a strip size is set, and 2 when it is
    /// not.
    /// </summary>
    public const string PerBoxStripsInvalid = "Enter how many strips the box holds: 1 to 1,000";
    public const string PerStripInvalid = "Enter how many tablets a strip holds (2 to 1,000), or leave it empty";
    public const string BoxPriceInvalid = "Enter the box price in rupees, for example 225";
    public const string PackPriceInvalid = "Enter the price in rupees, or leave it empty to work it out";
    public const string PackBarcodeInvalid = "Use a barcode of 32 characters or fewer, without spaces, or leave it empty.";
    public const string OpeningStockNotANumber =
        "Enter a whole number, or leave it empty for none";

    /// <summary>The longest Generic Name we keep. It stops a pasted paragraph from
    /// filling the column.</summary>
    public const int GenericNameMax = 80;

    /// <summary>The longest Rack we keep. A pasted sentence stops at it rather
    /// than filling the column.</summary>
    public const int RackMax = 20;

    public const string GenericNameTooLong = "Use 80 characters or fewer";
    public const string RackTooLong = "Use 20 characters or fewer, for example B-3";

    /// <summary>The highest price or cost accepted.</summary>
    public const decimal MaxMoney = 9_999_999m;

    /// <summary>More than any shelf holds; stops a pasted number filling the screen.</summary>
    public const decimal MaxQuantity = 999_999m;

    /// <summary>
    /// The warning for a barcode that <see cref="Barcodes.Check"/> doubts, or
    /// null if the code is sound.
    /// </summary>
    /// <remarks>
    /// <c>trusted</c> is a barcode this shop has already accepted. When the one
    /// being typed is the <b>same number</b> then, nothing is warned about, on
    /// either kind.
    /// </remarks>
    public static string? BarcodeWarning(string? code, string? trusted = null)
    {
        // A code that normalises to null means nothing was entered, so there is nothing to warn
        // about.
        var normalised = Barcodes.Normalize(code);
        // Only a wrong check digit warns; every other check result returns null here and is left
        // to Validate. Matching the normalised trusted code also silences the warning, so a known
        // code typed with different spacing or case is still recognised.
        if (normalised is null
            || Barcodes.Check(normalised) != BarcodeCheck.CheckDigitWrong
            || normalised == Barcodes.Normalize(trusted))
            return null;

        return CheckDigitLooksWrong;
    }

    /// <summary>
    /// Who already has a barcode, in the words the shopkeeper sees. One place,
    /// so the form and the scanner can never disagree about what a code belongs
    /// to.
    /// </summary>
    public static string AlreadyUsedBy(string productName) => $"Already used by {productName}";

    /// <summary>
    /// The dictionary returned on success is the same empty one that was filled, so callers can
    /// always read Errors. The Product is non-null only when Errors is empty.
    /// </summary>
    public static (ValidProduct? Product, IReadOnlyDictionary<ProductField, string> Errors) Validate(
        ProductDraft draft)
    {
        // Keyed by field, so a later check on the same field overwrites an earlier message and
        // each field shows at most one.
        var errors = new Dictionary<ProductField, string>();

        // ----- Name ------------------------------------------------------------
        var name = (draft.Name ?? string.Empty).Trim();
        // Length is taken after trimming, so a name of only spaces counts as empty.
        if (name.Length == 0)
            errors[ProductField.Name] = NameRequired;
        else if (name.Length > 120)
            errors[ProductField.Name] = NameTooLong;

        // ----- Barcode ---------------------------------------------------------
        var code = Barcodes.Normalize(draft.Barcode);
        // Stays null when the barcode is empty or rejected.
        BarcodeKind? kind = null;
        switch (Barcodes.Check(code))
        {
            case BarcodeCheck.ValidMaker:
                kind = Catalog.BarcodeKind.Maker;
                break;

            // The guarded case must come before the plain StoreFormat case below. A store-format
            // code is accepted only when it equals the store barcode the draft already holds.
            case BarcodeCheck.StoreFormat when code == Barcodes.Normalize(draft.StoreBarcode):
                kind = Catalog.BarcodeKind.Store;
                break;

            // Any other store-format code was typed or pasted rather than generated, so it is
            // refused.
            case BarcodeCheck.StoreFormat:
                errors[ProductField.Barcode] = StoreBarcodeTyped;
                break;

            // Validate accepts this code and treats it as a maker code; BarcodeWarning is what
            // raises the doubt.
            case BarcodeCheck.CheckDigitWrong:
                // Invalid, not rejected: the code is kept as it was typed.
                kind = Catalog.BarcodeKind.Maker;
                break;

            // An empty barcode adds no error and leaves kind null.
            case BarcodeCheck.Empty:
                break; // allowed; the screen has a Generate button for it.

            // Any other check result is refused with the maker-barcode wording.
            default:
                errors[ProductField.Barcode] = NotAMakerBarcode;
                break;
        }

        // ----- Category --------------------------------------------------------
        if (draft.CategoryId is null)
            errors[ProductField.Category] = CategoryRequired;

        // ----- Money -----------------------------------------------------------
        decimal price = 0m;
        // A blank box parses as success with a null value, so the pattern fails and control
        // reaches the else branch below.
        if (TryParseAmount(draft.PriceText, decimals: 2, out var priceValue) && priceValue is { } p)
        {
            // Example: "0" gives PriceNotPositive, "10000000" gives PriceTooHigh, and "370" is
            // kept as 370.
            if (p <= 0m) errors[ProductField.Price] = PriceNotPositive;
            else if (p > MaxMoney) errors[ProductField.Price] = PriceTooHigh;
            else price = p;
        }
        else
        {
            // Blank text, including a bare "Rs", is treated as no price. Text that does not read
            // as a number, such as "abc" or "1.234" at two decimals, gets PriceNotANumber.
            errors[ProductField.Price] = string.IsNullOrWhiteSpace(draft.PriceText)
                ? PriceNotPositive
                : PriceNotANumber;
        }

        // Cost may be left blank. A blank parses to null, and null matches neither the negative
        // pattern nor the lifted comparison with MaxMoney, so cost stays null.
        decimal? cost = null;
        // A negative cost such as "-5" is shown the not-a-number wording instead of a message of
        // its own.
        if (!TryParseAmount(draft.CostText, decimals: 2, out var costValue) || costValue is < 0m)
            errors[ProductField.Cost] = CostNotANumber;
        else if (costValue > MaxMoney)
            errors[ProductField.Cost] = CostTooHigh;
        else
            cost = costValue;

        // Blank means no low-stock warning. Up to three decimals are allowed, so a level such as
        // 2.5 can be given.
        decimal? lowStock = null;
        // A null value matches neither pattern, so a blank box falls through to the else branch
        // with no error.
        if (!TryParseAmount(draft.LowStockText, decimals: 3, out var lowValue) ||
            lowValue is < 0m or > MaxQuantity)
        {
            errors[ProductField.LowStockLevel] = LowStockNotANumber;
        }
        else
        {
            // This value is in boxes when a pack structure follows, and is multiplied into the
            // smallest unit below.
            lowStock = lowValue;
        }

        // ----- Opening stock and the words a counter is searched by -------------
        var openingOk = TryParseOpeningStock(draft.OpeningStockText, out var opening);
        // The parsed quantity is an int of at most nine digits, so comparing it as a long against
        // 999,999 cannot overflow.
        if (!openingOk)
            errors[ProductField.OpeningStock] = OpeningStockNotANumber;
        else if (opening > (long)MaxQuantity)
            // The same ceiling the Stock screen puts on its own counts: nothing that
            // can hold this much stock produces a number above it, so a larger one
            // can only be a figure taken down wrongly.
            errors[ProductField.OpeningStock] = "Enter a quantity of 999,999 or less";

        // Trimmed, and later stored as null when empty, so a box of spaces saves no generic name.
        var genericName = (draft.GenericNameText ?? string.Empty).Trim();
        if (genericName.Length > GenericNameMax)
            errors[ProductField.GenericName] = GenericNameTooLong;

        // Trimmed and capped at RackMax, then stored as null when empty.
        var rack = (draft.RackText ?? string.Empty).Trim();
        if (rack.Length > RackMax)
            errors[ProductField.RackLocation] = RackTooLong;

        // ----- Tablets, strips, boxes -------------------------------------------
        PackSizes? packs = null;
        // Pack fields are only read when the draft carries a pack structure; otherwise packs stays
        // null and the plain Price box counts.
        if (draft.Packs is { } structure)
        {
            // With packs the price comes from the pack rows, so the Price box's
            // error is dropped.
            errors.Remove(ProductField.Price);
            // ValidatePacks adds its errors to this same dictionary and returns null if it added
            // any.
            packs = ValidatePacks(structure, errors);

            // Compared after normalising both sides. When the main barcode is empty there is
            // nothing to compare.
            if (code is not null && Barcodes.Normalize(structure.BoxBarcode) == code)
            {
                // Dropping packs keeps the per-unit conversion below from running; the added error
                // already stops a product being returned.
                errors[ProductField.PackBoxBarcode] = BoxSameAsMain;
                packs = null;
            }

            // Runs only when the pack rows were all valid and the box barcode differs from the
            // main one.
            if (packs is not null)
            {
                // The working price is the smallest selling unit's; cost and
                // low-stock level are turned from boxes into tablets.
                price = packs.Smallest.Price;

                // Cost entered per box becomes cost per tablet. Example: 225 over 150 tablets
                // gives 1.5. Math.Round on a decimal rounds halves to even, so 1 over 8 (0.125)
                // becomes 0.12.
                cost = cost is { } c
                    ? Math.Round(c / packs.TabletsPerBox, 2)
                    : null;
                // Example: a level of 2 boxes with 150 tablets each becomes 300.
                lowStock = lowStock is { } level
                    ? level * packs.TabletsPerBox
                    : null;
            }
        }

        // Any error from any section, pack rows included, means no product is built.
        if (errors.Count > 0)
            return (null, errors);

        // Reaching here means no error was recorded, so the category check passed and CategoryId
        // holds a value.
        return (
            new ValidProduct(
                Name: name,
                Barcode: code!,
                BarcodeKind: kind,
                CategoryId: draft.CategoryId!.Value,
                Unit: draft.Unit,
                Price: price,
                Cost: cost,
                LowStockLevel: lowStock,
                TrackExpiry: draft.TrackExpiry,
                OpeningStock: opening,
                Packs: packs,
                GenericName: genericName.Length == 0 ? null : genericName,
                RackLocation: rack.Length == 0 ? null : rack),
            errors);
    }

    /// <summary>
    /// Validates the Tablets, strips and boxes structure.
    /// </summary>
    /// <remarks>
    /// A zero or negative price, a malformed barcode or a count outside its range
    /// is named here, in the shopkeeper's words. Only errors added by this call
    /// stop the pack from being built.
    /// </remarks>
    public static PackSizes? ValidatePacks(PackDraft draft, IDictionary<ProductField, string> errors)
    {
        // Only errors added from this point stop the pack being built, so errors the caller
        // already recorded for other fields do not block it.
        var errorsBefore = errors.Count;

        // A strip, where there is one, is the smallest selling unit and its size
        // is that of the count below it. So the count field says strips when a
        // strip is set, and the boxes wording still says a box where there is no
        // strip.
        bool hasStripSize = !string.IsNullOrWhiteSpace(draft.TabletsPerStripText);
        // With a strip size this counts strips per box, and one strip per box is allowed. Without
        // a strip it counts units per box, and at least 2 are needed. Example: "1" with no strip
        // size fails.
        int? perBox = ParseWholeNumber(draft.PerBoxText, min: hasStripSize ? 1 : 2, out bool boxesOk);
        // A blank count reads as null with ok still true, so this also makes the box count
        // required.
        if (!boxesOk || perBox is null)
            errors[ProductField.PackPerBox] = hasStripSize ? PerBoxStripsInvalid : PerBoxInvalid;

        // Blank is allowed and means there is no strip; only text that is present and out of range
        // or unreadable is an error.
        int? perStrip = ParseWholeNumber(draft.TabletsPerStripText, min: 2, out bool stripsOk);
        if (!stripsOk)
            errors[ProductField.PackPerStrip] = PerStripInvalid;

        // Too many tablets in a box is named the same way as a count that is no
        // number at all, and the pack is not saved.
        if (stripsOk && perStrip is int strips && perBox is int boxes
            && (long)strips * boxes > PackSizes.MaxTablets)
        {
            // Caps tablets per box at 10,000. Example: 100 tablets a strip times 101 strips gives
            // 10,100, which is refused. The error goes on the box-count field, not on the strip
            // field.
            errors[ProductField.PackPerBox] = PerBoxStripsInvalid;
        }

        // The box price is required: a blank reads as null, matches the null pattern and is
        // refused just like zero or too high.
        if (!TryParseAmount(draft.BoxPriceText, 2, out var boxPrice) || boxPrice is null or <= 0m or > MaxMoney)
            errors[ProductField.PackBoxPrice] = BoxPriceInvalid;

        // When no strip size is given, any strip price text is ignored and no error is raised for
        // it.
        decimal? stripPrice = perStrip is null
            ? null // no strip, so a price with no strip to sell still has nothing to go with
            : ParsePackPrice(draft.StripPriceText, ProductField.PackStripPrice, errors);

        // A blank tablet price comes back null without an error; only text that is present and
        // invalid is named.
        decimal? tabletPrice = ParsePackPrice(draft.TabletPriceText, ProductField.PackTabletPrice, errors);

        // An invalid box barcode records an error and reads as null here.
        var boxBarcode = ParseCode(draft.BoxBarcode, ProductField.PackBoxBarcode, errors);
        var stripBarcode = perStrip is null
            ? null
            : ParseCode(draft.StripBarcode, ProductField.PackStripBarcode, errors);

        // Both codes have to be present and equal. Two empty fields are null and are not compared
        // as a match.
        if (boxBarcode is not null && boxBarcode == stripBarcode)
            errors[ProductField.PackStripBarcode] = AlreadyUsedBy("Box");

        // A null perBox or boxPrice has already recorded an error; checking them again also guards
        // the .Value reads below.
        if (errors.Count > errorsBefore || perBox is null || boxPrice is null)
            return null;

        return PackSizes.Build(perStrip, perBox.Value, boxPrice.Value, stripPrice, tabletPrice, boxBarcode, stripBarcode, draft.SmallestName);
    }

    /// <summary>
    /// "12" to 12, with commas allowed. Empty is allowed and reads as none;
    /// anything else outside <paramref name="min"/> to <see cref="MaxPerPack"/>
    /// is not accepted.
    /// </summary>
    internal static int? ParseWholeNumber(string? text, int min, out bool ok)
    {
        // Commas are removed before the digit check, so "1,000" reads as 1000.
        var normalised = (text ?? string.Empty).Trim().Replace(",", string.Empty, StringComparison.Ordinal);

        // Starts as true so that a blank field counts as valid and returns null.
        ok = true;
        if (normalised.Length == 0)
            return null;

        // Allowing at most five digits keeps int.Parse within range, and the ASCII-digit test
        // refuses signs, spaces and decimal points before parsing. Example: "1500" parses but is
        // above MaxPerPack, so ok is false.
        ok = normalised.Length <= 5 && normalised.All(char.IsAsciiDigit) && int.Parse(normalised, NumberStyles.None, CultureInfo.InvariantCulture) is var n && n <= MaxPerPack && n >= min;
        // The text is parsed a second time only when every check passed.
        return ok ? int.Parse(normalised, NumberStyles.None, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// A pack price field's text as a price. Blank is not an error here and
    /// yields null; a price that does not read, is not above zero or is above
    /// <see cref="MaxMoney"/> is named on <paramref name="field"/>.
    /// </summary>
    private static decimal? ParsePackPrice(
        string? text,
        ProductField field,
        IDictionary<ProductField, string> errors)
    {
        // A blank field parses to a null value, which matches neither pattern, so it returns null
        // without an error. "0" and "-1" fail the price check and are named.
        if (!TryParseAmount(text, 2, out var value) || value is <= 0m or > MaxMoney)
        {
            errors[field] = PackPriceInvalid;
            return null;
        }

        return value;
    }

    /// <summary>
    /// A pack barcode field's text as a barcode. Blank yields null; only a maker
    /// barcode, or one with a wrong check digit, is accepted.
    /// </summary>
    private static string? ParseCode(
        string? text,
        ProductField field,
        IDictionary<ProductField, string> errors)
    {
        // A null result is treated as nothing entered and gives no error.
        var code = Barcodes.Normalize(text);
        if (code is null)
            return null;

        // Store-format codes and every other result are refused here, so a pack row can never hold
        // a generated store code.
        if (Barcodes.Check(code) is not (BarcodeCheck.ValidMaker or BarcodeCheck.CheckDigitWrong))
        {
            errors[field] = PackBarcodeInvalid;
            return null;
        }

        return code;
    }

    /// <summary>
    /// The opening-stock field, read once.
    /// </summary>
    /// <remarks>
    /// Blank is none, and a "0" is the same thing. A figure longer than nine
    /// digits, or anything else that does not read as a whole number of pieces,
    /// is not accepted.
    /// </remarks>
    public static bool TryParseOpeningStock(string? text, out int quantity)
    {
        // Set to 0 first so that every false return and the blank case leave zero behind.
        quantity = 0;
        var normalised = (text ?? string.Empty).Trim().Replace(",", string.Empty, StringComparison.Ordinal);
        // Blank, "0" and runs of zeros such as "000" all count as valid with no stock.
        if (normalised.Length == 0 || normalised.All(c => c == '0'))
            return true;

        // Read through AdjustmentRules rather than int.TryParse, so there is one
        // parse of a stock figure everywhere in the app.
        if (normalised.Length > 9)
            return false;
        // Nine digits at most, so the largest value, 999,999,999, fits in an int.
        return AdjustmentRules.TryParseQuantity(normalised, out quantity);
    }

    /// <summary>
    /// "60" to 60, "1,250" to 1250, "Rs 250" to 250, "1.5" to 1.5 when
    /// <paramref name="decimals"/> allows it.
    /// </summary>
    /// <remarks>
    /// Returns <b>false for an unparseable field</b> or one with more decimals
    /// than allowed. A blank field is <c>true</c> with a null value.
    /// </remarks>
    public static bool TryParseAmount(string? text, int decimals, out decimal? value)
    {
        // Stays null on a blank field and on every false return.
        value = null;
        var normalised = (text ?? string.Empty).Trim().Replace(",", string.Empty, StringComparison.Ordinal);

        // Commas are already gone, so "Rs 1,250" becomes "1250". The prefix match ignores case, so
        // "rs" and "RS" are removed too. A bare "Rs" leaves nothing and is treated as blank.
        if (normalised.StartsWith("Rs", StringComparison.OrdinalIgnoreCase))
            normalised = normalised[2..].Trim();

        if (normalised.Length == 0)
            return true;

        // A leading sign is allowed, so "-5" parses here and callers refuse negatives themselves.
        // The invariant culture makes the dot the only decimal point.
        const NumberStyles Style = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
        if (!decimal.TryParse(normalised, Style, CultureInfo.InvariantCulture, out var parsed))
            return false;

        // Decimal places are counted in the text, not the value. So at two decimals "1.500" is
        // refused even though it equals 1.5, and "1.50" is accepted.
        var dot = normalised.IndexOf('.', StringComparison.Ordinal);
        if (dot >= 0 && normalised.Length - dot - 1 > decimals)
            return false;

        // Only reached after both the parse and the decimal-place count have passed.
        value = parsed;
        return true;
    }

    /// <summary>
    /// How a whole rupee set out in a shop reads: "1,250", with a paise part
    /// only shown when there is one.
    /// </summary>
    public static string FormatAmount(decimal value) =>
        value == decimal.Truncate(value)
            ? value.ToString("#,0", CultureInfo.InvariantCulture)
            : value.ToString("#,0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// A recorded figure as typed back into its box ("1250", "12.5", never
    /// thousands-separated, which is not what anyone types).
    /// </summary>
    public static string EditText(decimal? value) =>
        value is not { } v
            ? string.Empty
            : v.ToString(value.Value == decimal.Truncate(value.Value) ? "0" : "0.###", CultureInfo.InvariantCulture);
}
