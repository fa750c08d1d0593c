/*
 * Formats and recognises bill numbers, and WithHyphen repairs scanned codes that lost the
 * separator.
 */
using System.Globalization;

namespace Pos.Core.Sales;

/// <summary>
/// The bill-number format: 2-digit counter + "-" + 6-digit padded sequence ("01-000004").
/// </summary>
public static class BillNumbers
{
    public const long MaxSequence = 999999;
    public static string Format(int counterNumber, long sequence)
        => string.Create(CultureInfo.InvariantCulture, $"{counterNumber:00}-{sequence:000000}");

    /// Does this code look like a BILL number (not an article number)?
    public static bool IsBillNumber(string? code)
        => code is { Length: >= 9 }
           && code[^7] == '-'
           && code[..^7].All(char.IsAsciiDigit)
           && code[^6..].All(char.IsAsciiDigit);

    /// Rescue a RAW barcode scan whose hyphen was lost: "01000004" becomes "01-000004".
    /// Returns null when the code isn't 8 to 12 digits.
    public static string? WithHyphen(string? code)
    {
        if (code is not ({ Length: >= 8 and <= 12 } and var digits) || !digits.All(char.IsAsciiDigit))
            return null;
        // The last six digits become the sequence, so "123000045" becomes "123-000045".
        return digits[..^6] + "-" + digits[^6..];
    }
}
