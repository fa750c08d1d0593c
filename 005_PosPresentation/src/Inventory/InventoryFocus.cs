namespace Pos.Presentation.Inventory;

/// <summary>The views Inventory splits itself into.</summary>
public enum InventoryTab { StockLevels, History, Expiry }

/// <summary>Which movements the history lists.</summary>
public enum HistoryFilter { All, Sales, Adjustments }

/// <summary>
/// Which products the expiry view lists.
/// </summary>
public enum ExpiryFilter { Expired, Soon, All }
