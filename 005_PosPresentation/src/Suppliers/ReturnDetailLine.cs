/*
 * Exposes a supplier return line as display strings, using a fixed culture for dates and
 * quantities and shared helpers for money.
 */
using System.Globalization;
using Pos.Core.Billing;
using Pos.Core.Catalog;
using Pos.Core.Suppliers;

namespace Pos.Presentation.Suppliers;

/// <summary>
/// One line on a return's detail view.
/// </summary>
public sealed record ReturnDetailLine(SupplierReturnLine Line)
{
    /// <summary>
    /// Fixed culture, so output doesn't vary with the machine's locale.
    /// </summary>
    private static readonly CultureInfo Display = CultureInfo.GetCultureInfo("en-US");

    public string Name => Line.NameSnapshot;

    /// <summary>Reason, then batch and expiry when either is on record.</summary>
    public string Reason
    {
        get
        {
            var line = Line;
            // Batch and expiry are each appended only when present, so a line with neither shows
            // just the reason text.
            return SupplierReturnRules.ReasonText(line.Reason)
                   + (line.BatchNo is not null ? $" · batch {line.BatchNo}" : string.Empty)
                   + (line.ExpiryDate is { } date ? $" · expires {date.ToString("d MMM yyyy", Display)}" : string.Empty);
        }
    }

    /// <summary>
    /// N0 adds group separators and no decimals, e.g. 1234 shows as 1,234.
    /// </summary>
    public string Quantity => Line.Qty.ToString("N0", Display);

    public string Value => ProductRules.FormatAmount(Line.UnitValue);

    public string Amount => Money.Format(Line.Amount);
}
