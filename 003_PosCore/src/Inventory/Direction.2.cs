namespace Pos.Core.Inventory;

/// <summary>Which way an adjustment moves stock.</summary>
public enum Direction { In, Out }
