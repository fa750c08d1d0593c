/*
 * Filters supplier returns to open ones, drafts, or all.
 */
namespace Pos.Presentation.Suppliers;

/// <summary>Which supplier returns the list shows.</summary>
public enum ReturnFilter
{
    Open,
    Drafts,
    All,
}
