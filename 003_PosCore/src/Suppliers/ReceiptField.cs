/*
 * Names the goods receipt form fields, the per-line grid cells a refused save can mark, and the
 * receipt's status.
 */
namespace Pos.Core.Suppliers;

/// <summary>What the view does: a row-level field lands on the grid's first wrong row.</summary>
public enum ReceiptField { Supplier, InvoiceNo, InvoiceDate, Notes, Lines }
public enum ReceiptLineField { Qty, PackSize, Cost, Bonus, Rejected, SupplierItemCode, Expiry, Batch   }
public enum ReceiptStatus { Draft, Posted, Reversed }
