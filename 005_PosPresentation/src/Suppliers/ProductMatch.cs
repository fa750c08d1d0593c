/*
 * Search result whose Detail shows the barcode, or a placeholder when it is null, and the
 * formatted stock.
 */
namespace Pos.Presentation.Suppliers;

using Pos.Core.Catalog;

/// <summary>
/// Being a record, equality compares all five fields.
/// </summary>
public sealed record ProductMatch(
    int Id,
    string Name,
    string? Barcode,
    ProductUnit Unit,
    decimal Stock)
{
    /// <summary>Barcode plus on-hand stock.</summary>
    public string Detail => (Barcode ?? "No barcode") + " · " + ProductRules.FormatAmount(Stock) + " in stock";
}
