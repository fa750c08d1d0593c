/*
 * The label count as the print labels screen and the label queue show and read it: the
 * quick-pick presets, grouped count text, a parser for a typed count that explains what is wrong
 * with it, and the Print button's caption. Counts are grouped with commas in the invariant
 * culture, so "1,000" reads the same on every PC, and typed commas are accepted.
 */
using System.Globalization;

namespace Pos.Presentation.Products;

/// <summary>
/// How many labels: the presets, the display text and the validation of a typed count.
/// </summary>
public static class LabelQuantity
{
    /// <summary>
    /// The most labels one job may ask for, the same cap the label builders put on copies, so a
    /// stray extra zero is caught at the box rather than on the roll.
    /// </summary>
    private const int Max = 10_000;

    /// <summary>The quick-pick counts, smallest first.</summary>
    public static IReadOnlyList<int> Presets { get; } = [1, 5, 10, 25, 50, 100];

    /// <summary>The count with thousands separators: 1000 gives "1,000", 50 gives "50".</summary>
    public static string Format(int count) => count.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads a typed label count. True with <paramref name="value"/> set for a whole number from
    /// 1 to 10,000 (spaces around it and commas in it are allowed); false with
    /// <paramref name="error"/> saying why for blank text, anything that isn't a whole number, and
    /// counts below 1 or above 10,000.
    /// </summary>
    public static bool TryParse(string? text, out int value, out string? error)
    {
        value = 0;
        error = null;
        var s = (text ?? string.Empty).Trim().Replace(",", string.Empty, StringComparison.Ordinal);
        if (s.Length == 0)
        {
            error = "Enter how many labels to print.";
            return false;
        }

        // An optional minus sign, then ASCII digits only: "2.5", "1e3" and "ten" are not counts.
        var digits = s[0] == '-' ? s[1..] : s;
        if (digits.Length == 0 || !digits.All(char.IsAsciiDigit))
        {
            error = "Enter a whole number of labels, like 50.";
            return false;
        }

        if (s[0] == '-' || digits.TrimStart('0').Length == 0)
        {
            error = "Print at least 1 label.";
            return false;
        }

        // Leading zeros are dropped first, so only a genuinely long number is too many; anything
        // past five digits is over the cap without parsing.
        var significant = digits.TrimStart('0');
        if (significant.Length > 5 || int.Parse(significant, CultureInfo.InvariantCulture) > Max)
        {
            error = $"Print at most {Format(Max)} labels at a time.";
            return false;
        }

        value = int.Parse(significant, CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// The Print button's caption: "Print 1 label", "Print 1,000 labels", or "Print labels" when
    /// the typed count isn't valid (<c>null</c>).
    /// </summary>
    public static string PrintButton(int? count) => count switch
    {
        null => "Print labels",
        1 => "Print 1 label",
        { } n => "Print " + Format(n) + " labels",
    };
}
