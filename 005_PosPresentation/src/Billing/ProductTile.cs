/*
 * Derives every string and flag a product tile binds to from one catalog item and its bill
 * quantity. InBill is fixed when the record is created, so showing a new quantity takes a new
 * tile.
 */
using Pos.Core.Catalog;
using Pos.Core.Localization;
using Pos.Core.Billing;

namespace Pos.Presentation.Billing;

/// <summary>
/// Everything the product tile draws, resolved from the catalog item and the quantity of it already
/// on the bill.
/// </summary>
public sealed record ProductTile(ProductListItem Product, int InBill)
{
    /// <summary>
    /// The space before a unit is made non-breaking, so "5 ml" never wraps apart.
    /// </summary>
    public string Name => DisplayText.KeepUnits(Product.Name);

    /// <summary>The product's category name.</summary>
    public string CategoryName => Product.CategoryName;

    /// <summary>The price of the smallest pack for a product sold in packs, otherwise the product's price.</summary>
    public string PriceText => Money.Format(Product.Packs is { } packs ? packs.Smallest.Price : Product.Price);

    /// <summary>The smallest pack's name in lower case, or empty for a product without packs.</summary>
    public string Per => Product.Packs?.Smallest.Name.ToLowerInvariant() ?? string.Empty;

    /// <summary>
    /// True only for products sold in packs, since Per is empty for any other product.
    /// </summary>
    public bool HasPer => Per.Length > 0;

    public string Rack => Product.RackLocation ?? string.Empty;

    /// <summary>The product's rack as the tile shows it, such as "Rack A12"; empty without a rack.</summary>
    public string RackText => Rack.Length > 0 ? "Rack " + Rack : string.Empty;

    /// <summary>The rack and the generic name, joined by a dot, leaving out whichever is empty.</summary>
    public string SearchCaption
    {
        get
        {
            // A rack of "A12" and a generic name of "Paracetamol" give "Rack A12 · Paracetamol".
            // With no rack only the generic name is left, and with neither the caption is empty.
            string[] parts = [RackText, Generic];
            return string.Join(" · ", System.Linq.Enumerable.Where(parts, t => t.Length > 0));
        }
    }

    /// <summary>The product's generic name, or empty.</summary>
    public string Generic => Product.GenericName ?? string.Empty;

    public string GenericRackText => Product.GenericRackText;

    /// <summary>
    /// False at zero, so a product not yet on the bill draws no corner count.
    /// </summary>
    public bool IsInBill { get => InBill > 0; }

    /// <summary>The quantity already on the bill, as drawn in the tile's corner.</summary>
    public string InBillText => "× " + InBill.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
