/*
 * Holds the bill's lines in scan order and merges repeat scans of a product into one line. It
 * enforces the per-line quantity cap and the 500-line limit. Add, SetQuantity and Remove return a
 * failure value instead of throwing, and the caller decides how to alert the cashier.
 */
using Pos.Core.Catalog;

namespace Pos.Core.Billing;

/// <summary>The cashier's current bill. Knows nothing about the database or the UI – that's what makes the arithmetic testable.</summary>
public sealed class Bill
{
    public const int MaxQuantity = 9999;
    public const int MaxTablets = 99999;
    public const int MaxLines = 500;

    private readonly List<BillLine> _lines = [];

    public IReadOnlyList<BillLine> Lines => _lines;
    public bool IsEmpty => _lines.Count == 0;

    /// <summary>A line of a product with packs counts as one item, however many tablets it holds.</summary>
    public int Items => _lines.Sum(l => l.Packs is null ? l.Qty : 1); // loose products count individually; packaged stock counts once per line

    public decimal Subtotal => _lines.Sum(l => l.Amount);

    /// <summary>Adds one what was scanned: a carton, a strip or a boxed item is one unit of what's shelved; a loose tablet also takes the tablets left over from the last opening. Returns null when the tablets won't fit in the sale – an adjustment can leave a shelf holding more than the pack breakdown adds up to.</summary>
    public BillLine? Add(ProductListItem product, int units = 0)
    {
        // With no explicit count, a scan adds the scan level's tablets, or one for a product
        // without packs; for example, a scan level of 10 tablets adds 10.
        var tablets = units > 0 ? units : product.Packs?.ScanLevel.Tablets ?? 1;

        var existing = _lines.FirstOrDefault(l => l.ProductId == product.Id);
        if (existing is not null)
        {
            // A repeat scan that would pass the cap leaves the line unchanged, for example 99,995
            // tablets plus a strip of 10.
            if (existing.Qty + tablets > existing.MaxQty) return null;
            existing.Qty += tablets;
            // The product passed in is the latest read, so a repeat scan also refreshes the stock
            // snapshot.
            existing.StockQty = product.StockQty;
            return existing;
        }

        if (_lines.Count >= MaxLines) return null; // CheckSale refuses a bill this long too; catching it here keeps the scan tone meaning real trouble

        var line = new BillLine(product) { Qty = tablets };
        // A single scan can pass the cap when units is large, so the fresh line is checked before
        // it is added.
        if (line.Qty > line.MaxQty) return null;

        _lines.Add(line);
        return line;
    }

    public bool SetQuantity(BillLine line, int qty)
    {
        // Contains uses reference equality here, so a line from another bill is refused.
        if (!_lines.Contains(line) || qty < 1 || qty > line.MaxQty) return false;
        line.Qty = qty;
        return true;
    }

    public bool Remove(BillLine line) => _lines.Remove(line);

    /// <summary>Keeps the "only 3 in stock" warning honest after stock changes, without changing what the cashier keeps to bill.</summary>
    public void UpdateStock(int productId, decimal stockQty)
    {
        foreach (var line in _lines.Where(l => l.ProductId == productId)) line.StockQty = stockQty;
    }

    public void Clear() => _lines.Clear();
}
