/*
 * Carries one invoice already formatted as display text, with only its Id kept numeric.
 */
namespace Pos.Presentation.Sales;

/// <summary>One invoice in the picker.  Strings, not the domain sale:
/// the page formats them for display.</summary>
public sealed record SaleRow(
    long Id,
    string BillText,      // "004A3F91B2"
    string When,          // "17 Jun · 09:42"
    string ItemsText,     // "4 items"
    string TotalText,     // "625.00"
    string? ReturnedText = null,  // "₹120.00 back"
    string PaymentMode = "Cash")  // "Cash"/"UPI"/"Card"/"Cash+UPI"/"Cash+Card"/"UPI+Card"
{
    /// <summary>
    /// True only when ReturnedText was given; a row built without it keeps the null default and
    /// shows no returns.
    /// </summary>
    public bool HasReturns => ReturnedText is not null;
}
