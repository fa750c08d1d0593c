/*
 * Holds one saved delivery line as plain settable properties covering quantities, pack size, unit
 * cost, free and rejected counts, batch and expiry, with no calculations or checks of its own.
 */
using System;

namespace Pos.Core.Suppliers;

/// <summary>
/// One line of a stored goods receipt. <c>PackSize</c> defaults to 1.
/// </summary>
public class GoodsReceiptLine
{
    public long Id { get; set; }
    /// <summary>FK to <see cref="GoodsReceipt.Id"/>.</summary>
    public long ReceiptId { get; set; }
    /// <summary>1-based ordering within the receipt (operator-facing).</summary>
    public int LineNo { get; set; }
    public int ProductId { get; set; }
    /// <summary>Product-name copy at time of receipt.</summary>
    public required string NameSnapshot { get; set; }
    /// <summary>Supplier's own invoice-line reference. Nullable — some suppliers do not
    /// number invoice lines.</summary>
    public string? SupplierItemCode { get; set; }
    public int Qty { get; set; }
    /// <summary>
    /// Starts at 1 instead of the int default of zero, but nothing here stops it being set to zero
    /// or a negative value.
    /// </summary>
    public int PackSize { get; set; } = 1;
    public decimal Cost { get; set; }
    /// <summary>Free quantity (no cost). Zero by default</summary>
    public int Bonus { get; set; }
    /// <summary>Rejected quantity of goods. Zero by default</summary>
    public int Rejected { get; set; }
    /// <summary>
    /// Stored as its own value; nothing in this class derives it from Qty, Cost or the other
    /// fields.
    /// </summary>
    public decimal Amount { get; set; }
    /// <summary>Operator per-line stock contribution (pieces).</summary>
    public int StockQty { get; set; }
    public string? BatchNo { get; set; }
    /// <summary>
    /// Batch and expiry are independent, so either may be null without the other.
    /// </summary>
    public DateOnly? ExpiryDate { get; set; }
}
