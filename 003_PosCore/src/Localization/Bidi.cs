/*
 * Wraps Latin runs in Urdu text with left-to-right marks, so slashes, dots and spaced tokens keep
 * their English order inside a right-to-left layout.
 */
namespace Pos.Core.Localization;

using System.Text.RegularExpressions;

/// <summary>
/// Keeps the Latin spans of an Urdu string reading left to right.
/// </summary>
/// <remarks>
/// In an RTL layout each string is handed to the Unicode bidi algorithm, where slashes
/// mirror and the number after them decides which side the English landed on. One mark
/// before and after each Latin run settles it. A run of plain letters and digits is left
/// alone - it reads the way the bidi algorithm already arranges it.
/// </remarks>
public static partial class Bidi
{
    private const char Mark = '\u200E';

    /// <summary>Wraps each Latin run that would otherwise be scrambled.</summary>
    public static string KeepLeftToRight(string text)
    {
        // Text that already holds a mark is returned as it is, so a string passed through twice is
        // not wrapped again.
        if (string.IsNullOrEmpty(text) || text.Contains(Mark, StringComparison.Ordinal))
        {
            return text;
        }

        return Run().Replace(text, match => Scrambles(match.Value) ? Mark + match.Value + Mark : match.Value);
    }

    // A run that is all letters and digits reads the same either way; only a token
    // carrying slashes, dots, spaces or other signs is rearranged.
    private static bool Scrambles(string run)
    { foreach (var c in run) if (!char.IsLetterOrDigit(c)) return true; return false; }

    /// <summary>
    /// A run may open with #, +, a minus sign, a hyphen or '(', starts on an ASCII letter or digit,
    /// and ends on one of those, ')', '%' or '.'.
    /// </summary>
    [GeneratedRegex(@"[#+−\-(]?[A-Za-z0-9](?:[A-Za-z0-9 .,:;/\-+−×'’&#%()@_]*[A-Za-z0-9)%.])?")]
    private static partial Regex Run();
}
