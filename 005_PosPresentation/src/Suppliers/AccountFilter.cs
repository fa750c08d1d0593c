/*
 * Filters supplier accounts by what is owed, what is overdue, or all.
 */
namespace Pos.Presentation.Suppliers;

/// <summary>Which supplier accounts the money-owed list shows.</summary>
public enum AccountFilter
{
    Owed,
    Overdue,
    All,
}
