/*
 * Defines the store's contact block and till preferences, plus one static rule set that both
 * checks those contact details and decides what a receipt prints. Validate measures each field
 * against the shared limits and returns at most one message per field. PrintedHeader and
 * PrintedFooter fill in a fallback when the store has set no header or footer. StoredFooter and
 * FooterLinesOf turn a footer into one string and back while keeping a null footer (the standard
 * notice) apart from an empty one (print nothing).
 */
using System.Linq;
using System.Text.Json.Serialization;
using Pos.Core.Sales;

namespace Pos.Core.Settings;

/// <summary>Your store's contact block; unset lines simply aren't printed.</summary>
/// <param name="Name">The store name the receipt opens with.</param>
/// <param name="Phone">The store's phone number.</param>
/// <param name="Address">The store's postal address as printed, one entry per line.</param>
/// <param name="Header">The lines under the store's name at the top of each receipt - its slogan, about us or service hours. When the list is empty the receipt prints one line of the store's name instead.</param>
/// <param name="Footer">The lines at the foot of each receipt; when the store has never set some, the standard thank-you and exchange notice is used.</param>
/// <param name="Logo">The store's logo image, printed above its name and address; absent until one is attached.</param>
public sealed record StoreInfo(
    string Name, string Phone,
    IReadOnlyList<string> Address, IReadOnlyList<string> Header,
    IReadOnlyList<string>? Footer = null, ReceiptLogo? Logo = null);

/// <summary>How the till behaves for every cashier.</summary>
/// <param name="PrintReceiptAfterSale">Whether a receipt prints once a sale is taken.</param>
/// <param name="ReceiptCopies">How many identical copies print for each receipt.</param>
/// <param name="AllowDiscount">Whether cashiers can enter a manual discount at checkout.</param>
/// <param name="RefundMode">How a refund's discount is recorded back against the lines it sells.</param>
/// <param name="DefaultReturnDays">How many days of a sale's refund allowance are open by default.</param>
/// <param name="ExpiryWarnDays">How many days ahead unsold stock expiring soon is flagged on the stock report; 0 turns the watch off.</param>
/// <param name="ScanSound">Whether the till chimes once a scanned barcode is recognised.</param>
/// <param name="PaymentModes">The take order of payment modes in the checkout; commas, semicolons, slashes, pipes and tabs all split it. Empty keeps the till's standard order.</param>
/// <param name="ReceiptBorders">Whether a period report block is fenced by a top and bottom rule; on by default.</param>
public sealed record PosPreferences(
    bool PrintReceiptAfterSale, int ReceiptCopies, bool AllowDiscount,
    RefundDiscountMode RefundMode = RefundDiscountMode.Share,
    int DefaultReturnDays = ReturnWindows.DefaultDays,
    int ExpiryWarnDays = 30,
    bool ScanSound = true,
    string PaymentModes = "",
    bool ReceiptBorders = true)
{
    /// <summary>Sensible defaults for a fresh store.</summary>
    public static readonly PosPreferences Default = new(
        PrintReceiptAfterSale: true, ReceiptCopies: 1, AllowDiscount: true, RefundMode: RefundDiscountMode.Share);
}

/// <summary>The one set of limits on what goes on a receipt, shared by the edit window and the printer so the two can't disagree about how much fits.</summary>
public static class StoreRules
{
    /// <summary>
    /// Validate checks this against the trimmed name, so surrounding spaces never count toward the
    /// limit.
    /// </summary>
    public const int NameMax = 60;
    public const int PhoneMax = 30;
    /// <summary>
    /// The count and the per-line length are reported together under the single AddressTooLong
    /// message.
    /// </summary>
    public const int AddressLines = 3;
    public const int AddressLineMax = 60;
    public const int HeaderLines = 3;
    /// <summary>
    /// Header and footer lines are held to 48 characters, narrower than the 60 allowed for an
    /// address line.
    /// </summary>
    public const int HeaderLineMax = 48;
    public const int FooterLines = 3;
    public const int FooterLineMax = 48;

    /// <summary>How many identical copies of a receipt a sale prints.</summary>
    public const int CopiesMin = 1;
    public const int CopiesMax = 3;

    /// <summary>
    /// These are readonly fields rather than constants because interpolating int constants does not
    /// give a constant expression; each message follows its limit, so NameTooLong reads "Use 60
    /// characters or fewer".
    /// </summary>
    public static readonly string NameTooLong = $"Use {NameMax} characters or fewer";
    public static readonly string PhoneTooLong = $"Use {PhoneMax} characters or fewer";
    /// <summary>
    /// One message covers both too many lines and a single line that is too long, matching the
    /// single address check in Validate.
    /// </summary>
    public static readonly string AddressTooLong = $"Use up to {AddressLines} lines of {AddressLineMax} characters";
    public static readonly string HeaderTooManyLines = $"Use up to {HeaderLines} lines";
    public static readonly string HeaderLineTooLong = $"Each line fits {HeaderLineMax} characters";
    public static readonly string FooterTooManyLines = $"Use up to {FooterLines} lines";
    public static readonly string FooterLineTooLong = $"Each line fits {FooterLineMax} characters";

    /// <summary>
    /// These have no interpolated limits, so they can be compile-time constants.
    /// </summary>
    public const string NameRequired = "Enter the store name";
    /// <summary>
    /// This lists exactly the characters the phone check in Validate accepts.
    /// </summary>
    public const string PhoneCharacters = "Use digits, spaces and + - ( ) only";

    /// <summary>Splits a typed block into the lines it was typed as: trimmed, blank lines dropped.</summary>
    public static IReadOnlyList<string> Lines(string? text) =>
        (text ?? string.Empty).Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

    /// <summary>Checks the store's contact block against what a receipt can print, naming the problem
    /// next to the field before anything is saved. The phone check runs here rather than only in the
    /// form so an API caller is held to the same rule.</summary>
    public static Dictionary<StoreField, string> Validate(StoreInfo info)
    {
        // Keyed by field, so each field holds at most one message; an empty dictionary means the
        // block passed.
        var errors = new Dictionary<StoreField, string>();
        // A name of only spaces trims to length 0 and is reported as missing rather than as too
        // long.
        var name = info.Name.Trim();
        if (name.Length == 0) errors[StoreField.Name] = NameRequired;
        else if (name.Length > NameMax) errors[StoreField.Name] = NameTooLong;

        // A missing or blank phone becomes empty and passes both checks, so a phone number is
        // optional.
        var phone = info.Phone?.Trim() ?? string.Empty;
        // Length is checked first, so a phone number that is both too long and has bad characters
        // only reports the length. A value like "+12 (3) 456-789" passes, while "ext. 12" fails on
        // its letters and dot.
        if (phone.Length > PhoneMax) errors[StoreField.Phone] = PhoneTooLong;
        else if (phone.Any(c => !(char.IsAsciiDigit(c) || c is ' ' or '(' or ')' or '+' or '-')))
            errors[StoreField.Phone] = PhoneCharacters;

        // Address lines are measured as given, without trimming, unlike the name and phone.
        if (info.Address.Count > AddressLines || info.Address.Any(l => l.Length > AddressLineMax))
            errors[StoreField.Address] = AddressTooLong;

        // A deliberately empty header is legal - the printer then falls back to the name the store
        // is printed under - but not one a receipt can't fit.
        if (info.Header.Count > HeaderLines) errors[StoreField.Header] = HeaderTooManyLines;
        else if (info.Header.Any(l => l.Length > HeaderLineMax)) errors[StoreField.Header] = HeaderLineTooLong;

        // The footer rides the same rule, but "never set" is not "deliberately empty": a missing list
        // keeps the standard thank-you and exchange notice, an empty one prints nothing.
        var footer = info.Footer;
        // A null footer means the standard notice is kept, so there is nothing to measure.
        if (footer is not null)
        {
            // The count wins over line length, so a footer that fails both only reports too many
            // lines. For example, four lines of 50 characters reports FooterTooManyLines.
            if (footer.Count > FooterLines) errors[StoreField.Footer] = FooterTooManyLines;
            else if (footer.Any(l => l.Length > FooterLineMax)) errors[StoreField.Footer] = FooterLineTooLong;
        }

        // Every field is checked before returning, so one call reports the name, phone, address,
        // header and footer problems together.
        return errors;
    }

    /// <summary>What lands above a receipt: what the store saved, or - until it has set some - the name
    /// it goes by, so an upgrade doesn't strip the store's name banner off every receipt already printed.</summary>
    public static IReadOnlyList<string> PrintedHeader(string name, IReadOnlyList<string> header) =>
        header.Count > 0 ? header : string.IsNullOrWhiteSpace(name) ? [] : [name.Trim()];

    /// <summary>What closes a receipt: what the store saved, or - until it has set some - the standard notice.</summary>
    public static IReadOnlyList<string> PrintedFooter(IReadOnlyList<string>? footer) =>
        footer ?? ReceiptText.Footer;

    /// <summary>Stores the store's own lines, one <c>\n</c>-joined string in the one preferences row;
    /// <see langword="null"/> keeps the standard footer.</summary>
    public static string? StoredFooter(IReadOnlyList<string>? footer) =>
        footer is null ? null : string.Join('\n', footer.Select(l => l.Trim()));

    /// <summary>Reads the stored lines back; <see langword="null"/> is the standard footer.</summary>
    public static IReadOnlyList<string>? FooterLinesOf(string? stored) =>
        stored is null ? null : Lines(stored);
}
