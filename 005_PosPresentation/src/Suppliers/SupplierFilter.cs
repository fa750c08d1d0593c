/*
 * Filters suppliers to active ones, inactive ones, or all.
 */
namespace Pos.Presentation.Suppliers;

/// <summary>Which suppliers the list shows.</summary>
public enum SupplierFilter
{
    Active,
    Inactive,
    All,
}
