using Pos.Core.Inventory;

namespace Pos.Core.Inventory;

/// <summary>
/// One stock movement: the product, the signed quantity, the kind of movement, who
/// made it at which counter, and the sale, goods receipt or supplier return it belongs to.
/// </summary>
public sealed record StockChange(
    int ProductId, decimal Delta, MovementKind Kind,
    string? Reason, string? Note, long? SaleId, string UserName, int CounterId,
    long? GoodsReceiptId = null,
    long? SupplierReturnId = null);
