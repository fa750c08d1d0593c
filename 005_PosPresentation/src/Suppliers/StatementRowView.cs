/*
 * Wraps a StatementRow as read-only text for a grid. Dates use a fixed day-month-year pattern in
 * en-US whatever the machine's culture, and Balance is always formatted. Charge and Paid come out
 * blank only when the row's value is null, so a zero amount still shows.
 */
using Pos.Core.Billing;
using Pos.Core.Suppliers;

namespace Pos.Presentation.Suppliers;

/// <summary>
/// One statement line, shaped for the grid: the money blanked where
/// the side does not apply.
/// </summary>
public sealed record StatementRowView(StatementRow Row)
{
    /// <summary>
    /// Looked up once and shared by every row, so month names in dates don't follow the user's
    /// locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Display
        = System.Globalization.CultureInfo.GetCultureInfo("en-US");

    /// <summary>The entry's id.</summary>
    public long Id => Row.EntryId;

    /// <summary>Display date, formatted in en-US.</summary>
    public string Date => Row.Date.ToString("d MMM yyyy", Display);

    /// <summary>The line's wording.</summary>
    public string Text => Row.Text;

    /// <summary>What this charged the shop — blank when there is no charge.</summary>
    public string Charge => Row.Charge is decimal charge ? Money.Format(charge) : string.Empty;

    /// <summary>What this paid down — blank when nothing was paid.</summary>
    public string Paid => Row.Paid is decimal paid ? Money.Format(paid) : string.Empty;

    /// <summary>What the shop owes after this line.</summary>
    public string Balance => Money.Format(Row.Balance);

    /// <summary>Whether the row offers Reverse.</summary>
    public bool CanReverse => Row.CanReverse;

    /// <summary>Whether the entry is reversed.</summary>
    public bool IsReversed => Row.IsReversed;
}
