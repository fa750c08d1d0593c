namespace Pos.Core.Suppliers;

/// <summary>How a versioned supplier save ended.</summary>
public enum SupplierUpdate { Updated, ChangedElsewhere, Missing }
