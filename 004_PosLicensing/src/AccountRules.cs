/*
 * Checks what a shopkeeper types into the account and shop-profile boxes. Each check returns a
 * message to show, or null when the input passes. Null input counts as empty text in the email,
 * password and required checks, so they return a message instead of throwing. SplitLines turns a
 * multi-line box into trimmed, non-empty lines, and Lines then checks them against a line count
 * and a per-line length such as the pairs of constants here.
 */
using System.Linq;

namespace Pos.Licensing;

/// <summary>
/// The shopkeeper's account details, on the same rules on every platform – the shop
/// profile asks for these on the iPad the same as on the computer (business profile,
/// B5/B10). Each check answers with the message to put in front of them, or null.
/// </summary>
public static class AccountRules
{
    /// <summary>At least this many characters, as in the hosted accounts.</summary>
    public const int MinPassword = 8;

    /// <summary>
    /// Count and length pairs, in the order Lines takes them as maximumLines and maximumLineLength.
    /// </summary>
    public const int AddressLines = 3;
    public const int AddressLineMax = 60;
    public const int HeaderLines = 3;
    public const int HeaderLineMax = 48;

    /// <summary>Enough of an email that they have not mistyped it.</summary>
    public static string? Email(string email)
    {
        var value = (email ?? string.Empty).Trim();
        if (value.Length is < 3 or > 254 || !value.Contains('@') || value.StartsWith('@') ||
            value.EndsWith('@') || value.Contains(' '))
            return "Enter a valid email address";
        var domain = value[(value.LastIndexOf('@') + 1)..];
        if (!domain.Contains('.') || domain.EndsWith('.')) return "Enter a valid email address";
        return null;
    }

    /// <summary>
    /// The length is counted untrimmed, so spaces count towards the eight characters.
    /// </summary>
    public static string? Password(string password) =>
        (password ?? string.Empty).Length >= MinPassword
            ? null
            : $"Use at least {MinPassword} characters";

    /// <summary>
    /// Blank or whitespace-only text asks for the field; otherwise the trimmed length must be at
    /// most 80.
    /// </summary>
    public static string? Required(string text, string what) =>
        string.IsNullOrWhiteSpace(text) ? "Enter the " + what :
            text.Trim().Length > 80 ? "The " + what + " is too long (80 characters at most)" : null;

    /// <summary>The password a new computer is signed in with: six digits.</summary>
    public static string? Code(string code) =>
        code is { Length: 6 } && code.All(char.IsAsciiDigit)
            ? null
            : "Enter the 6-digit code from the email";

    /// <summary>Emails are lower-cased so "Sam@" and "sam@" are the same account.</summary>
    public static string Normalise(string email) => email.Trim().ToLowerInvariant();

    /// <summary>
    /// The optional paper-bill lines (business profile, B5/C2) fit the bill.
    /// </summary>
    public static string? Lines(System.Collections.Generic.IReadOnlyList<string> lines, int maximumLines, int maximumLineLength, string field)
    {
        if (lines is null) return null;
        if (lines.Count > maximumLines) return $"Use up to {maximumLines} lines for the {field}";
        if (lines.Any(line => line.Length > maximumLineLength)) return $"Each {field} line fits {maximumLineLength} characters";
        return null;
    }

    /// <summary>One string from the boxes the other end types them into.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> SplitLines(string text) =>
        (text ?? string.Empty).Replace("\r\n", "\n", System.StringComparison.Ordinal).Split('\n')
            .Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
}
