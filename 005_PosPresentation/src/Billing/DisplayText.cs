using System.Text.RegularExpressions;

namespace Pos.Presentation.Billing;

/// <summary>
/// Catalog names as the screens draw them, with the space between a number and its unit made
/// non-breaking. That keeps a name such as "5 ml" from wrapping between the number and the unit.
/// </summary>
public static partial class DisplayText
{
    /// <summary>Replaces the space between a digit and a following unit with a non-breaking space.</summary>
    public static string KeepUnits(string name) => UnitGap().Replace(name, "$1\u00A0");

    /// <summary>
    /// A digit, a space, and one of the units g, kg, L or ml standing as a whole word.
    /// </summary>
    [GeneratedRegex(@"(\d) (?=(?:g|kg|L|ml)\b)")]
    private static partial Regex UnitGap();
}
