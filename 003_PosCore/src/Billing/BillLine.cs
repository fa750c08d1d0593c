/*
 * Snapshots a product into a bill row and works out the row's price, pack wording and stock
 * warning from the copied values and the scanned quantity.
 */
using Pos.Core.Catalog;

namespace Pos.Core.Billing;

/// <summary>One row of the bill. Names and prices are copied from the product at the moment of the sale so that a later edit can't rewrite the past.</summary>
public sealed class BillLine
{
    /// <summary>
    /// After construction only Qty and StockQty can change, and only from within the assembly.
    /// </summary>
    public BillLine(ProductListItem product)
    {
        ProductId = product.Id;
        Name = product.Name;
        Unit = product.Unit;
        UnitPrice = product.Price;
        StockQty = product.StockQty;
        Packs = product.Packs;
        RackLocation = product.RackLocation;
    }

    public string? RackLocation { get; }
    public int ProductId { get; }
    public string Name { get; }
    public ProductUnit Unit { get; }
    public decimal UnitPrice { get; }
    public PackSizes? Packs { get; }
    /// <summary>
    /// Qty counts the smallest unit, which is tablets for a product with packs and pieces
    /// otherwise. It starts at one.
    /// </summary>
    public int Qty { get; internal set; } = 1;

    /// <summary>Enough room for a dozen boxes of 600 tablets at once. Loose products keep their 4-digit cap, since 99,999 of a non-pack item is unheard of on a till.</summary>
    public int MaxQty => Packs is not null ? Bill.MaxTablets : Bill.MaxQuantity;

    /// <summary>"2 cartons · 3 strips", or null for a product without packs. The receipt prints this; <see cref="Qty"/> stays what was scanned so that the stock calculation stays exact.</summary>
    public string? PackText => Packs is { } packs ? PackSizes.Words(Qty, packs.Smallest.Name) : null;

    /// <summary>What one tablet cost, for the "each…" in the cart and the receipt: the smallest pack's price, or the whole price when there are no packs.</summary>
    public decimal PiecePrice => Packs?.Smallest.Price ?? UnitPrice;

    /// <summary>What the till had left when the line was read. Refreshed when an exchange changes stock; a sale holding the count it scanned against is exactly the over-sell the till must prevent.</summary>
    public decimal StockQty { get; internal set; }
    /// <summary>
    /// Priced per smallest unit: a smallest pack at Rs 5 with Qty 30 gives Rs 150, and without
    /// packs it is UnitPrice times Qty.
    /// </summary>
    public decimal Amount => PiecePrice * Qty;
    /// <summary>
    /// Compared against the snapshot, so the warning is only as current as the last stock refresh.
    /// </summary>
    public bool ExceedsStock => Qty > StockQty;
}
