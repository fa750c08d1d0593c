namespace Pos.Core.Suppliers;

/// <summary>A return goes Draft | Held → Handed-over → Closed, or Cancelled.</summary>
public enum SupplierReturnStatus { Draft, Held, HandedOver, Closed, Cancelled }
