namespace Pos.Core.Suppliers;

/// <summary>The form's marked boxes: supplier picker, notes and the lines.</summary>
public enum ReturnField { Supplier, Notes, Lines }
