/*
 * Formats rupee amounts for display and parses typed whole-rupee text, capping every accepted
 * figure at 9,999,999.
 */
using System.Globalization;

namespace Pos.Core.Billing;

/// <summary>Rupee maths for a country that doesn't deal in paisa.</summary>
/// <remarks>
/// Bills round to the whole rupee (away from zero, so .50 always rounds <i>up</i>);
/// Cash received is a lump of money and has no change to work out.
/// Everything is in <c>decimal</c> because a POS is exactly the sort of
/// code that goes wrong in float.
/// </remarks>
public static class Money
{
    /// <summary>Pakistani habit: 1,250, not 1250. Pinned to en-US so a till is the same on every desk.</summary>
    private static readonly CultureInfo Display = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Rounds to the rupee, then adds thousands separators: 1249.5 becomes "1,250" and -1249.5
    /// becomes "-1,250".
    /// </summary>
    public static string Format(decimal value)
        => Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("N0", Display);

    /// <summary>The largest rupee amount accepted. One step higher is rejected at the textbox rather than being sent to the database as an unexplained error.</summary>
    public const decimal MaxAmount = 9999999m;

    /// <summary>A whole-rupee amount, with or without separators. Blank or unreadable text returns false.</summary>
    /// <remarks>
    /// Commas are allowed because "12,000" is how a cashier reads a note back to themselves.
    /// Anything that isn't a clean number is rejected rather than sent to <c>Decimal.Parse</c>,
    /// which would throw.
    /// </remarks>
    public static bool TryParseRupees(string? text, out decimal value)
    {
        // value stays zero on the early rejections. Past the parse it holds the number even when
        // the cap refuses it.
        value = 0;
        // Commas are stripped wherever they sit before the check, so "12,000" reads as 12000.
        var s = (text ?? string.Empty).Trim().Replace(",", string.Empty, StringComparison.Ordinal);
        // Nine digits is the longest we accept; anything past seven is already over the cap below,
        // so any digit string after this parses as an exact decimal.
        if (s.Length == 0 || s.Length > 9 || !s.All(char.IsAsciiDigit)) return false;
        // Only ASCII digits reach this point, so the parse never meets a sign, decimal point or
        // space. An eight-digit "10000000" parses and is then refused by the cap.
        value = decimal.Parse(s, CultureInfo.InvariantCulture);

        // Reject anything over the cap here, at the one place every money figure passes through.
        return value <= MaxAmount;
    }
}
