namespace Pos.Core.Inventory;

/// <summary>The three boxes a bad adjustment sheet shows, each with its own label above it. One reason per
/// save — quantity, reason, or note — so the panel's message can name the field without a list to merge.</summary>
public enum AdjustmentField { Quantity, Reason, Note }
