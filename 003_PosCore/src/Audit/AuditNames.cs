/*
 * Holds the fixed lowercase strings for AuditEvent.Entity and Action on supplier-side audit rows.
 * History is read by matching these exact values, so changing one strands earlier rows.
 */
namespace Pos.Core.Audit;

/// <summary>The AuditEvent.Entity / Action vocabulary, one place instead of string literals copied into both the
/// supplier store and goods-receipt store. An audit row written under a changed string is unrecoverable.</summary>
public static class AuditNames
{
    /// <summary>
    /// Entity values are lowercase, with underscores between words.
    /// </summary>
    public const string Supplier = "supplier";
    public const string GoodsReceipt = "goods_receipt";
    public const string SupplierReturn = "supplier_return";
    public const string SupplierLedger = "supplier_ledger";

    // Actions — a ledger payment/credit/adjustment is an `added` event; a reversal is `reversed`.
    public const string Added = "added";
    public const string Changed = "changed";
    public const string Deactivated = "deactivated";
    public const string Reactivated = "reactivated";
    public const string Received = "received";
    public const string Reversed = "reversed";
}
