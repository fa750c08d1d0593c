namespace Pos.Core.Suppliers;

/// <summary>
/// A ledger entry with the document numbers it came from and whether it has been reversed.
/// </summary>
public sealed record LedgerLine(SupplierLedgerEntry Entry, string? ReceiptNo, string? InvoiceNo,
    string? ReturnNo, LedgerKind? ReversedKind, bool IsReversed);
