/*
 * Brings scanned barcodes to one canonical form and sorts them into kinds. Normalize trims spaces
 * and group separators, removes the brackets around GS1 identifiers, cuts a GTIN out of an 01
 * element and drops the leading zero of a 14-digit code. Check works on that result. It recognises
 * the shop's POS labels first, then rejects codes that are too long or not printable ASCII, then
 * proves the GS1 check digit on all-digit codes of length 8 or 12 to 14. An 8-digit code falls
 * back to UPC-E expansion.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Pos.Core.Catalog;

public static partial class Barcodes
{
    // The store's own labels: POS + 8 digits, always.
    public const string StorePrefix = "POS";
    public const long MaxStoreNumber = 99_999_999;

    public const int MaxLength = 32;

    // GS1-128 group separator; FNC1 as scanners send it.
    private const char Gs = (char)0x1D;

    public static string FormatStore(long number)
    {
        if (number is < 1 or > MaxStoreNumber)
        {
            throw new ArgumentOutOfRangeException(
                nameof(number), $"Store barcodes run from {StorePrefix}00000001 to {StorePrefix}{MaxStoreNumber}.");
        }

        // FormatStore(42) gives POS00000042, padded to eight digits with the invariant culture.
        return StorePrefix + number.ToString("D8", CultureInfo.InvariantCulture);
    }

    public static bool IsStore(string? code) => code is not null && StorePattern().IsMatch(code);

    // Canonical form.
    public static string? Normalize(string? code)
    {
        // Only separators at the very ends are trimmed. Separators inside the code are kept.
        var digits = code?.Trim().Trim(Gs);
        if (string.IsNullOrEmpty(digits))
        {
            return null;
        }

        if (digits.StartsWith("(01)", StringComparison.Ordinal))
        {
            // Brackets around a two- to four-digit identifier are removed, so (01)00012345678905
            // becomes 0100012345678905.
            digits = Gs1Brackets().Replace(digits, "$1");
        }

        // The 14 digits after 01 are taken only when the code ends there, a separator follows, or
        // two more digits begin the next element. For 0100012345678905 this leaves 00012345678905.
        if (digits.Length >= 16 && digits.StartsWith("01", StringComparison.Ordinal)
            && digits.AsSpan(2, 14).IndexOfAnyExceptInRange('0', '9') < 0
            && (digits.Length == 16 || digits[16] is Gs
                || (digits.Length >= 18 && char.IsAsciiDigit(digits[16]) && char.IsAsciiDigit(digits[17]))))
        {
            digits = digits[2..16];
        }

        // A 14-digit code with a leading zero is cut to 13 digits, so 00012345678905 becomes
        // 0012345678905.
        if (digits.Length == 14 && digits[0] is '0' && digits.All(char.IsAsciiDigit))
        {
            return digits[1..];
        }

        return digits;
    }

    public static BarcodeCheck Check(string? code)
    {
        var normal = Normalize(code);
        if (normal is null)
        {
            return BarcodeCheck.Empty;
        }

        if (IsStore(normal))
        {
            return BarcodeCheck.StoreFormat;
        }

        var printableAscii = normal.Length <= MaxLength
            && normal.All(ch => ch is >= '!' and <= '~');
        if (!printableAscii)
        {
            return BarcodeCheck.NotAMakerBarcode;
        }

        // Only all-digit codes of 8, 12, 13 or 14 characters are checked. Any other printable code
        // within MaxLength passes as ValidMaker.
        var checkable = normal.All(char.IsAsciiDigit)
            && normal.Length is 8 or >= 12 and <= 14;
        if (!checkable)
        {
            // A code that cannot be checked is the maker's label, so it is believed.
            return BarcodeCheck.ValidMaker;
        }

        // A code of 12 to 14 digits is checked directly. An 8-digit code is tried as is, and if
        // that fails and it begins with 0 or 1, it is checked again in its expanded form.
        var valid = normal.Length is >= 12 and <= 14
            ? HasValidCheckDigit(normal)
            : HasValidCheckDigit(normal)
                || (normal[0] is '0' or '1' && ExpandUpcE(normal) is { } expanded && HasValidCheckDigit(expanded));

        return valid ? BarcodeCheck.ValidMaker : BarcodeCheck.CheckDigitWrong;
    }

    /// <summary>
    /// The length guard keeps at least one digit before the check digit. The last character is
    /// compared by its numeric value.
    /// </summary>
    public static bool HasValidCheckDigit(string digits) => digits.Length >= 2
        && CheckDigit(digits[..^1]) == digits[^1] - '0';

    // GS1 mod 10 with weights 3,1,3,1 from the right, computed over
    // the digits without their check.
    public static int CheckDigit(string digitsWithoutCheck)
    {
        var sum = 0;
        var weight = 3;
        for (var i = digitsWithoutCheck.Length - 1; i >= 0; i--)
        {
            sum += (digitsWithoutCheck[i] - '0') * weight;
            // The weight alternates 3, 1, 3, 1 from the rightmost digit. For "12" the sum is 2*3 +
            // 1*1 = 7, so the check digit is 3.
            weight = 4 - weight;
        }

        // The outer modulo turns a sum that is a multiple of ten into a check digit of 0 rather
        // than 10.
        return (10 - sum % 10) % 10;
    }

    // UPC-E zero-suppresses a valid UPC-A. Recover the A so that
    // check-digit can be proven rather than trusted.
    public static string? ExpandUpcE(string upcE)
    {
        if (upcE.Length != 8 || !upcE.All(char.IsAsciiDigit))
        {
            return null;
        }

        var numberSystem = upcE[0];
        var checkDigit = upcE[7];
        var core = upcE[1..7];
        // The last of the six middle digits picks the layout, and each layout builds a ten-digit
        // body. For 01234565 the middle digits are 123456, so the result is 0 + 1234500006 + 5 =
        // 012345000065.
        var body = core[5] switch
        {
            '0' or '1' or '2' => $"{core[0]}{core[1]}{core[5]}0000{core[2]}{core[3]}{core[4]}",
            '3' => $"{core[0]}{core[1]}{core[2]}00000{core[3]}{core[4]}",
            '4' => $"{core[0]}{core[1]}{core[2]}{core[3]}00000{core[4]}",
            _ => $"{core[0]}{core[1]}{core[2]}{core[3]}{core[4]}0000{core[5]}",
        };
        return $"{numberSystem}{body}{checkDigit}";
    }

    [GeneratedRegex(@"^POS\d{8}$", RegexOptions.CultureInvariant)]
    private static partial Regex StorePattern();

    [GeneratedRegex(@"\((\d{2,4})\)", RegexOptions.CultureInvariant)]
    private static partial Regex Gs1Brackets();
}
