namespace Pos.Core.Suppliers;

/// <summary>One return plus the names the screen shows (supplier/counter ids stay raw in the model).</summary>
public sealed record ReturnDetail(
    SupplierReturn Return, string SupplierName,
    string CounterName, string? ReplacementReceiptNo);
