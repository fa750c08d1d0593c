/*
 * Turns a supplier form's raw text into a checked ValidSupplier, then works with that result.
 * Validate cleans each field through the private helpers and gathers every fault into a per-field
 * table. FindMatches compares the result with stored suppliers using normalised name, phone and
 * tax keys. DescribeChanges and DescribeNew render lines for the activity log. Every method is
 * static and depends only on its arguments, and the later methods take a ValidSupplier, so
 * Validate must succeed first.
 */
using System.Globalization;
using System.Text;

namespace Pos.Core.Suppliers;

/// <summary>
/// The supplier master file: who the shop buys from, and the terms the payables ledger works
/// on. Pure rules — no database. Every field is optional except the name.
///
/// What the shop adds is whether a supplier is paid on the spot or on credit, and if on
/// credit for how many days.
/// </summary>
public static class SupplierRules
{
    public const int MaxName = 120;
    public const int MaxPerson = 80;
    public const int MaxPhone = 20;
    public const int MaxEmail = 120;
    public const int MaxAddress = 200;
    public const int MaxCity = 60;
    public const int MaxTaxId = 20;
    public const int MaxNotes = 500;

    /// <summary>At most a year of credit.</summary>
    public const int MaxCreditDays = 365;

    public const string NameRequired = "Enter the supplier's name";
    public const string PhoneInvalid = "Enter a phone number, e.g. 0300 1234567";
    public const string EmailInvalid = "Enter an email address, e.g. orders@supplier.pk";
    public const string TaxIdInvalid = "Use digits and dashes only";
    public const string CreditDaysInvalid = "Enter the number of days, 1 to 365";

    public static string TooLong(int max) => $"Use {max} characters or fewer";

    /// <summary>
    /// The "0000" format pads to at least four digits but never cuts longer ids: 7 gives "S-0007",
    /// 12345 gives "S-12345".
    /// </summary>
    public static string FormatCode(int id) => "S-" + id.ToString("0000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Validate a draft. Returns the valid supplier, or a table of errors keyed by the
    /// field that was wrong — so the form can say, underneath the field, what to fix.
    /// </summary>
    public static (ValidSupplier? Valid, IReadOnlyDictionary<SupplierField, string> Errors) Validate(SupplierDraft draft)
    {
        // Holds one message per field, and a later check for the same field replaces an earlier
        // one; every field is checked so the form can show every fault at once.
        var errors = new Dictionary<SupplierField, string>();

        // The name is the only thing anybody recognises the supplier by.
        string? name = OneLine(draft.Name);
        if (name is null)
        {
            errors[SupplierField.Name] = NameRequired;
        }
        else if (name.Length > MaxName)
        {
            errors[SupplierField.Name] = TooLong(MaxName);
        }

        // The helpers return the cleaned value even when they record an error; that value is
        // thrown away, because any error makes Validate return no supplier.
        string? person = Text(draft.ContactPerson, MaxPerson, SupplierField.ContactPerson, errors);
        string? mobile = Phone(draft.Mobile, SupplierField.Mobile, errors);
        string? other = Phone(draft.OtherPhone, SupplierField.OtherPhone, errors);
        string? email = OneLine(draft.Email);
        if (email is not null)
        {
            if (email.Length > MaxEmail) errors[SupplierField.Email] = TooLong(MaxEmail);
            else if (!LooksLikeEmail(email)) errors[SupplierField.Email] = EmailInvalid;
        }

        string? address = Text(draft.Address, MaxAddress, SupplierField.Address, errors);
        string? city = Text(draft.City, MaxCity, SupplierField.City, errors);
        string? ntn = TaxId(draft.Ntn, SupplierField.Ntn, errors);
        string? strn = TaxId(draft.Strn, SupplierField.Strn, errors);

        // Terms. Days of credit mean nothing on a cash counter — they are neither a
        // hidden field waiting to be typed nor a mistake worth refusing, so they are
        // simply dropped when the terms are cash.
        int? credit = null;
        // Under cash terms CreditDaysText is never read, so credit stays null whatever was typed.
        if (draft.Terms == PaymentTerms.Credit)
        {
            string days = (draft.CreditDaysText ?? string.Empty).Trim();
            // Only ASCII digits are accepted, at most three of them, parsed with no sign or spaces
            // allowed, then limited to 1 to 365: "030" gives 30, while "0", "1000", "+5" and "30
            // days" are all refused.
            if (days.Length > 0 && days.All(char.IsAsciiDigit)
                && days.Length <= 3
                && int.TryParse(days, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed)
                && parsed is >= 1 and <= MaxCreditDays)
            {
                credit = parsed;
            }
            else
            {
                errors[SupplierField.CreditDays] = CreditDaysInvalid;
            }
        }

        // Notes are trimmed but not collapsed, so their inner line breaks and spacing are kept.
        var notes = string.IsNullOrWhiteSpace(draft.Notes) ? null : draft.Notes.Trim();
        if (notes is not null && notes.Length > MaxNotes)
        {
            errors[SupplierField.Notes] = TooLong(MaxNotes);
        }

        if (errors.Count > 0)
        {
            return (null, errors);
        }

        // name cannot be null here, because a null name would have put an error in the table; the
        // errors returned alongside are always empty.
        return (new ValidSupplier(name!, person, mobile, other, email, address, city,
            ntn, strn, draft.Terms, credit, notes, draft.IsActive), errors);
    }

    /// <summary>
    /// Is there already a supplier the owner is probably about to create a second time?
    /// Only when a name, a mobile number or an NTN matches — and never against the supplier
    /// being edited.
    /// </summary>
    public static IReadOnlyList<SupplierMatch> FindMatches(ValidSupplier candidate,
        IEnumerable<Supplier> existing, int? selfId)
    {
        string nameKey = NameKey(candidate.Name);
        string? phoneKey = PhoneKey(candidate.Mobile);
        string? ntn = DigitsKey(candidate.Ntn);

        var matches = new List<SupplierMatch>();
        foreach (Supplier s in existing)
        {
            // A null selfId never equals an int id, so for a new supplier no one is skipped.
            if (s.Id == selfId) continue;

            string? reason = null;
            // The checks run in order and stop at the first hit, so a supplier matching on both
            // name and mobile is reported once, as the same name. Only the candidate's mobile is
            // compared, against both phones of each stored supplier.
            if (NameKey(s.Name) == nameKey) reason = "the same name";
            else if (phoneKey is not null && (PhoneKey(s.Mobile) == phoneKey || PhoneKey(s.OtherPhone) == phoneKey)) reason = "the same mobile number";
            else if (ntn is not null && DigitsKey(s.Ntn) == ntn) reason = "the same NTN";

            if (reason is not null)
            {
                matches.Add(new SupplierMatch(s.Id, s.Code, s.Name, reason));
            }
        }
        return matches;
    }

    public static string DuplicateWarning(IReadOnlyList<SupplierMatch> matches)
    {
        // Expects at least one match; with three matches the text names the first and adds "(and 2
        // more)".
        SupplierMatch first = matches[0];
        string more = matches.Count > 1 ? $" (and {matches.Count - 1} more)" : string.Empty;
        return $"{first.Name} ({first.Code}) has {first.Reason}{more}. If this is a different supplier, save anyway.";
    }

    /// <summary>What an edit changed, for the activity log — only the fields that moved.</summary>
    public static string DescribeChanges(Supplier before, ValidSupplier after)
    {
        var parts = new List<string>();
        // Null and empty count as equal, and the comparison is ordinal, so a change of case alone
        // is logged.
        void To(string label, string? old, string? now) { if (!string.Equals(old ?? string.Empty, now ?? string.Empty, StringComparison.Ordinal)) parts.Add($"{label}: {Show(old)} → {Show(now)}"); }

        To("Name", before.Name, after.Name);
        To("Contact person", before.ContactPerson, after.ContactPerson);
        To("Mobile", before.Mobile, after.Mobile);
        To("Other phone", before.OtherPhone, after.OtherPhone);
        To("Email", before.Email, after.Email);
        To("Address", before.Address, after.Address);
        To("City", before.City, after.City);
        To("NTN", before.Ntn, after.Ntn);
        To("STRN", before.Strn, after.Strn);
        // Terms and days are compared as their display text, so moving from 30 to 45 days of
        // credit shows "Credit, 30 days → Credit, 45 days".
        To("Payment", TermsText(before.Terms, before.CreditDays), TermsText(after.Terms, after.CreditDays));
        // Only the fact of a change is logged, not the old or new note text.
        if (!string.Equals(before.Notes ?? string.Empty, after.Notes ?? string.Empty, StringComparison.Ordinal))
            parts.Add("Notes changed");

        // Gives an empty string when nothing moved.
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Credit with 1 day gives "Credit, 1 day", and with 30 gives "Credit, 30 days"; under cash,
    /// creditDays is ignored.
    /// </summary>
    public static string TermsText(PaymentTerms terms, int? creditDays)
        => terms == PaymentTerms.Credit ? $"Credit, {creditDays} {(creditDays == 1 ? "day" : "days")}" : "Cash";

    /// <summary>
    /// The name comes first, then the mobile if there is one, then the terms, e.g. "name, mobile
    /// 0300 1234567, Cash".
    /// </summary>
    public static string DescribeNew(ValidSupplier s)
    {
        var parts = new List<string> { s.Name };
        if (s.Mobile is not null) parts.Add("mobile " + s.Mobile);
        parts.Add(TermsText(s.Terms, s.CreditDays));
        return string.Join(", ", parts);
    }

    private static string Show(string? value) => string.IsNullOrEmpty(value) ? "—" : value;

    // -------------------------------------------------------------------
    // Cleaning input. The form sends a list; these turn what was typed into
    // what is kept, or say no.
    // -------------------------------------------------------------------

    /// <summary>Trim, and collapse runs of spaces, so names that differ only in spacing are one supplier.</summary>
    private static string? OneLine(string? text)
    {
        // Splitting with a null separator splits on any whitespace, and dropping empty entries
        // removes runs, so "  Star   Traders\t" becomes "Star Traders"; null or blank input gives
        // null.
        string collapsed = string.Join(' ', (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return collapsed.Length == 0 ? null : collapsed;
    }

    private static string? Text(string? text, int max, SupplierField field, Dictionary<SupplierField, string> errors)
    {
        string? clean = OneLine(text);
        if (clean is not null && clean.Length > max) errors[field] = TooLong(max);
        return clean;
    }

    /// <summary>
    /// What may be written as a telephone number here. A Pakistani mobile or landline is
    /// digits with the odd space, dash, bracket or leading plus, and seven to fifteen digits
    /// all told, in at most twenty characters. A word in the box is an error; this is a
    /// check for the form, not a telephone system.
    /// </summary>
    private static string? Phone(string? text, SupplierField field, Dictionary<SupplierField, string> errors)
    {
        string? clean = OneLine(text);
        if (clean is null) return null;

        // Digits are counted apart from the length: "+92-300-1234567" has 12 digits in 15
        // characters and passes, while "12-34" fails with only 4 digits.
        int digits = clean.Count(char.IsAsciiDigit);
        bool hasOnlyPhoneCharacters = clean.All(c => char.IsAsciiDigit(c) || c is ' ' or '(' or ')' or '+' or '-');
        if (!hasOnlyPhoneCharacters || digits < 7 || digits > 15 || clean.Length > MaxPhone)
            errors[field] = PhoneInvalid;
        return clean;
    }

    /// <summary>
    /// An NTN or STRN. Left untouched, so the invoice carries it exactly as the supplier
    /// wrote it; the test only asks it to look like a tax number — digits, with dashes.
    /// </summary>
    private static string? TaxId(string? text, SupplierField field, Dictionary<SupplierField, string> errors)
    {
        // Only trimmed, not collapsed, so an inner space stays and is then refused as a non-digit.
        string clean = (text ?? string.Empty).Trim();
        if (clean.Length == 0) return null;

        // Length is checked first, so an over-long value reports TooLong even if its characters
        // are also wrong; "---" fails the second check because at least one digit is required.
        if (clean.Length > MaxTaxId)
        {
            errors[field] = TooLong(MaxTaxId);
        }
        else if (!clean.Any(char.IsAsciiDigit) || clean.Any(c => !char.IsAsciiDigit(c) && c != '-'))
        {
            errors[field] = TaxIdInvalid;
        }
        return clean;
    }

    private static bool LooksLikeEmail(string email)
    {
        int at = email.IndexOf('@', StringComparison.Ordinal);
        return at > 0 && at == email.LastIndexOf('@') && email.IndexOf('.', at) > at + 1
            && !email.EndsWith('.') && !email.Contains(' ', StringComparison.Ordinal);
    }

    // -------------------------------------------------------------------
    // Keys for recognising the same supplier twice.
    // -------------------------------------------------------------------

    internal static string NameKey(string name)
    {
        var sb = new StringBuilder(name.Length);
        // Each run of characters that are neither letters nor digits becomes one space, with
        // leading runs dropped and the last one trimmed: "Star-Traders (Pvt.)" gives "star traders
        // pvt".
        foreach (char c in name.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
        }
        return sb.ToString().Trim();
    }

    /// <summary>"0300 1234567" and "+92-300-1234567" are the same number.</summary>
    internal static string? PhoneKey(string? phone)
    {
        string? digits = DigitsKey(phone);
        if (digits is null) return null;
        // Both international forms become the local form: "+92-300-1234567" has the digits
        // "923001234567", twelve long, and becomes "03001234567", the same key as "0300 1234567".
        if (digits.StartsWith("0092", StringComparison.Ordinal)) return "0" + digits[4..];
        if (digits.StartsWith("92", StringComparison.Ordinal) && digits.Length == 12) return "0" + digits[2..];
        return digits;
    }

    private static string? DigitsKey(string? text)
    {
        // Null when there are no digits at all, so a blank or digitless NTN or phone never matches
        // another.
        string digits = new((text ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        return digits.Length == 0 ? null : digits;
    }
}
