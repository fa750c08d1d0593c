namespace Pos.Core.Suppliers;

/// <summary>One cell per row, and the grid's first marked one wins the click cue.</summary>
public enum ReturnLineField { Qty, Reason, Value }
