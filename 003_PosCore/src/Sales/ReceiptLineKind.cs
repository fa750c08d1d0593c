namespace Pos.Core.Sales;

/// <summary>A receipt as plain lines before it becomes bytes for one printer — Text, Title for bold, Barcode for
/// the printer's own barcode and Logo for the store logo.</summary>
public enum ReceiptLineKind { Text, Title, Barcode, Logo }
