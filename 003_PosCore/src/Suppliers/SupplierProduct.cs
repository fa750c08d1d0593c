/*
 * Keeps one supplier's most recent cost, receipt time and pack size for a product, linking both by
 * id.
 */
using System;

namespace Pos.Core.Suppliers;

/// <summary>
/// A supplier's last known offer for a product. <c>PackSize</c> defaults to 1.
/// </summary>
public class SupplierProduct
{
    public int Id { get; set; }
    /// <summary>FK to <c>Supplier.Id</c>.</summary>
    public int SupplierId { get; set; }
    /// <summary>FK to Product.Id</summary>
    public int ProductId { get; set; }
    /// <summary>Free-text supplier-side code. Nullable.</summary>
    public string? SupplierItemCode { get; set; }
    public decimal LastCost { get; set; }
    /// <summary>
    /// The suffix marks the value as UTC, but a DateTime property does not enforce its Kind.
    /// </summary>
    public DateTime LastReceivedAtUtc { get; set; }
    public int PackSize { get; set; } = 1;
}
