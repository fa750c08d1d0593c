namespace Pos.Core.Inventory;

/// <summary>The live readout under the entry's quantity box — the same card cannot say "Valid" and then refuse
/// the same number in adjust.</summary>
public enum ReadoutState { Empty, Valid, InvalidQuantity, BelowZero }
