namespace Pos.Core.Inventory;

/// <summary>What kind of stock movement a ledger row records.</summary>
public enum MovementKind { In, Out, Sale, Return, Purchase, ToSupplier }
