namespace Pos.Core.Suppliers;

/// <summary>What the supplier is doing about returned goods with the credit question still open.</summary>
public enum SupplierDecision { Pending, Credit, Refund, Replacement, Rejected }
