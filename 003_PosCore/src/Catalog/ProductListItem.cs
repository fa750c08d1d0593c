/*
 * Holds one product row with its raw typed values and derives search and display answers from
 * them. MatchesLookup accepts a term when Matches finds it inside the name or generic name
 * (current culture, any case) or equal to the product barcode, or when HasBarcode finds an equal
 * barcode on any pack level (ordinal, any case). When Packs is set, its smallest pack supplies the
 * selling unit and list price, and Packs.Describe writes the stock text; otherwise the legacy
 * Unit, Price and ProductRules.FormatAmount are used. With LowStockLevel 5, a stock of 3 is low,
 * while a stock of 0 is out of stock and not low. GenericRackText joins only the parts that are
 * present, so a product with only a rack reads "Rack A-12".
 */
using System.Linq;

namespace Pos.Core.Catalog;

/// <summary>
/// A product row as shown in the product list (and the POS search).
/// The raw numbers stay typed here; every screen decides how to
/// render <see cref="StockQty"/> and the units.
/// </summary>
public sealed record ProductListItem(
    int Id,
    string Name,
    string? Barcode,
    /// <summary>True when <see cref="Barcode"/> is the one we generated for this product.</summary>
    bool IsStoreBarcode,
    int CategoryId,
    string? CategoryName,
    ProductUnit Unit,
    /// <summary>The smallest pack's selling price, or the legacy single price.</summary>
    decimal Price,
    decimal StockQty,
    decimal? LowStockLevel,
    /// <summary>Keep an expiry date for each stock pool of this product.</summary>
    bool TrackExpiry = false,
    /// <summary>How this product is sold — packs within a unit. null = no pack levels set.</summary>
    PackSizes? Packs = null,
    /// <summary>The composition/active ingredient ("Paracetamol 500 mg") for generic lookup.</summary>
    string? GenericName = null,
    /// <summary>Where this product sits in the store ("A-12").</summary>
    string? RackLocation = null,
    /// <summary>The unit cost (the smallest pack's rate, else the legacy cost).</summary>
    decimal? Cost = null)
{
    /// <summary>True if this product matches a searched barcode — on the product, or on any pack.</summary>
    public bool MatchesLookup(string term) => Matches(term) || HasBarcode(term);

    /// <summary>True if the given barcode is this product's, or one of its packs'.</summary>
    public bool HasBarcode(string? code) =>
        string.Equals(Barcode, code, StringComparison.OrdinalIgnoreCase)
        || (Packs?.Levels.Any(l => string.Equals(l.Barcode, code, StringComparison.OrdinalIgnoreCase)) ?? false);

    /// <summary>Generic + rack on one muted line. Empty when neither is known.</summary>
    public string GenericRackText =>
        string.Join(" · ", new[] { GenericName, RackLocation is null ? null : "Rack " + RackLocation }
            .Where(t => t != null));

    /// <summary>True when there is a generic/rack line to show. The grid uses this to
    /// keep every card the same height.</summary>
    public bool HasGenericRack => GenericRackText is { Length: > 0 };

    /// <summary>True when a search term matches this product's name, barcode or
    /// generic — case-insensitive, the way a cashier types.</summary>
    public bool Matches(string term) =>
        Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
        || string.Equals(Barcode, term, StringComparison.OrdinalIgnoreCase)
        || GenericName?.Contains(term, StringComparison.CurrentCultureIgnoreCase) == true;

    /// <summary>True when there is none left to sell.</summary>
    public bool IsOutOfStock => StockQty <= 0;

    /// <summary>What you sell in: the smallest pack, else the legacy unit.</summary>
    public string UnitName => Packs?.Smallest.Name ?? Unit.ToString();
    /// <summary>
    /// Built exactly as UnitName is: the smallest pack's name when pack levels exist, else the enum
    /// name of Unit via ToString. It sits next to ListPrice, which also reads the smallest pack, so
    /// a listed price and its unit always come from the same source. If Packs is null, both fall
    /// back together to the legacy unit and price.
    /// </summary>
    public string ListUnit => Packs?.Smallest.Name ?? Unit.ToString();

    /// <summary>One pack's price per its own unit, else the legacy price.</summary>
    public decimal ListPrice => Packs?.Smallest.Price ?? Price;

    /// <summary>
    /// Stock on hand, for the cashier. With pack levels set it reads "12 bottles
    /// + 8/100 ml" — how you will get the medicine out of the drawer — otherwise
    /// it is the plain quantity in its unit.
    /// </summary>
    public string StockText =>
        Packs is null ? ProductRules.FormatAmount(StockQty) : Packs.Describe(StockQty);

    /// <summary>
    /// True only while there is stock to run out of: an on-hand that has fallen to
    /// the threshold (or below). Out-of-stock is its own thing — there is nothing
    /// left to sell — and a product with nothing set is never low.
    /// </summary>
    public bool IsLowStock => !IsOutOfStock && LowStockLevel is { } low && StockQty <= low;
}
