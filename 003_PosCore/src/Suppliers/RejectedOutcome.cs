namespace Pos.Core.Suppliers;

/// <summary>What happens to goods the supplier would not take back.</summary>
public enum RejectedOutcome { BackOnSale, WrittenOff }
