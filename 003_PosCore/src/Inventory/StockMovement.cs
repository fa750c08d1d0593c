/*
 * One row of the stock movement ledger: which product moved, of what kind, by how much and why,
 * the quantity before and after, the document it came from if any, and the cashier, counter and
 * UTC time that recorded it.
 */
namespace Pos.Core.Inventory;

public class StockMovement
{
    public long Id { get; set; }

    public int ProductId { get; set; }
    public Catalog.Product Product { get; set; } = null!;

    public MovementKind Kind { get; set; }

    public decimal Delta { get; set; }

    public string? Reason { get; set; }

    public string? Note { get; set; }

    // qty_before + delta = qty_after, always.
    public decimal QtyBefore { get; set; }
    public decimal QtyAfter { get; set; }

    // Manual adjustments reference no document.
    public long? SaleId { get; set; }
    public long? GoodsReceiptId { get; set; }
    public long? SupplierReturnId { get; set; }

    public required string UserName { get; set; }

    public int CounterId { get; set; }
    public Settings.Counter Counter { get; set; } = null!;

    public DateTime CreatedAtUtc { get; set; }
}
