namespace Pos.Core.Suppliers;

/// <summary>Why goods go back to the supplier: expired, near-expiry, damaged, defective, wrong item, recall,
/// other.</summary>
public enum ReturnReason { Expired, NearExpiry, Damaged, Defective, WrongItem, Recall, Other }
