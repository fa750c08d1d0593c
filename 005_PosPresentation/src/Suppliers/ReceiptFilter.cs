/*
 * Filters goods receipts to all of them or only drafts.
 */
namespace Pos.Presentation.Suppliers;

/// <summary>Which goods receipts the list shows.</summary>
public enum ReceiptFilter
{
    All,
    Drafts,
}
