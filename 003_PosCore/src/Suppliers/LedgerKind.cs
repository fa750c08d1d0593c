namespace Pos.Core.Suppliers;

/// <summary>What a supplier ledger entry records.</summary>
public enum LedgerKind { Opening, Bill, Payment, Credit, Reversal }
