/*
 * Names the four pages of the Suppliers module.
 */
namespace Pos.Presentation.Suppliers;

/// <summary>The pages the Suppliers module splits itself into.</summary>
public enum SuppliersPage
{
    Suppliers,
    Receipts,
    Returns,
    MoneyOwed,
}
