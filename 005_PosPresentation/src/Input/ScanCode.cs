/*
 * Reduces a scanned burst to the code the product is looked up by. The ends are trimmed and the
 * AIM identifier is dropped. GS1 data holding a GTIN is cut down to that GTIN, and any other code
 * has its group separators removed.
 */
namespace Pos.Presentation.Input;

/// <summary>
/// Reads a scanned burst back to the barcode's value. It removes the scanner's AIM prefix from the
/// front and drops the group separators from the result.
/// </summary>
public static class ScanCode
{
    /// <summary>
    /// Whether what follows a GS1 GTIN field is another field. That is either a group separator or
    /// the two digits of a following application identifier.
    /// </summary>
    private static bool IsGs1Field(System.ReadOnlySpan<char> rest) =>
        rest[0] == ScanBurstDetector.Gs || (rest.Length >= 2 && char.IsAsciiDigit(rest[0]) && char.IsAsciiDigit(rest[1]));

    /// <summary>
    /// The barcode's own value, as the scanner decoded it, found in four steps:
    /// <list type="bullet">
    /// <item>Surrounding whitespace and group separators are trimmed.</item>
    /// <item>A three-character AIM identifier is taken off the front.</item>
    /// <item>GS1 data that starts with the GTIN's (01) application identifier is reduced to its GTIN,
    /// without a leading zero.</item>
    /// <item>Any other code loses its group separators.</item>
    /// </list>
    /// </summary>
    public static string Normalize(string raw)
    {
        string code = raw.Trim().Trim(ScanBurstDetector.Gs);
        // An AIM symbology identifier: ']' and two characters ahead of the data.
        if (code.Length > 3 && code[0] == ']')
        {
            // This applies only when something follows the three characters. A separator straight
            // after the identifier is dropped as well, so the GS1 test below sees "01" first.
            code = code[3..].TrimStart(ScanBurstDetector.Gs);
        }
        // GS1 data: (01) and the GTIN's fourteen digits, alone or followed by further fields.
        if (code.Length >= 16
            && code.StartsWith("01", System.StringComparison.Ordinal)
            && !code.AsSpan(2, 14).ContainsAnyExceptInRange('0', '9')
            && (code.Length == 16 || IsGs1Field(code.AsSpan(16))))
        {
            // For "0109501101530003" followed by "10AB1", the GTIN is "09501101530003" and the
            // result is "9501101530003". Only one leading zero is ever removed. IsGs1Field is
            // reached only when there are more than sixteen characters, so its first index always
            // exists.
            string gtin = code.Substring(2, 14);
            // A GTIN-14 with a leading zero is the GTIN-13 behind it.
            return gtin[0] switch
            {
                '0' => gtin[1..],
                _ => gtin,
            };
        }
        // Anything else keeps its characters but loses its separators, such as a sixteen-digit
        // "01" code followed by a letter.
        return code.Replace(ScanBurstDetector.Gs.ToString(), string.Empty);
    }
}
