namespace Pos.Core.Staff;

/// <summary>The boxes the cashier screens can mark.</summary>
public enum CashierField { Name, Pin, ConfirmPin }
