namespace Pos.Core.Inventory;

/// <summary>Where a batch stands against its expiry date.</summary>
public enum ExpiryState { Expired, Soon, Ok, NoDate }
