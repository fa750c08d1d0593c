namespace Pos.Presentation.Inventory;

/// <summary>The views Inventory splits itself into.</summary>
public enum InventoryTab { StockLevels, History, Expiry }

/// <summary>Which movements the history lists.</summary>
public enum HistoryFilter { All, Sales, Adjustments }
