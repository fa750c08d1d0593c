/*
 * Holds the store's settings as one typed object whose property initialisers supply the values a
 * new store starts with.
 */
using Pos.Core.Sales;

namespace Pos.Core.Settings;

/// <summary>Store-wide configuration, kept as single rows rather than a generic
/// settings key/value bag — typed, migratable, and easy to query from any surface.</summary>
public class StoreSettings
{
    public int Id { get; set; } = 1;                          // single store per DB
    public required string Name { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
    /// <summary>
    /// Kept as a code string, starting at PKR.
    /// </summary>
    public string Currency { get; set; } = "PKR";
    public bool PrintReceiptByDefault { get; set; } = true;
    public int ReceiptCopies { get; set; } = 1;
    public string? ReceiptHeader1 { get; set; }               // printable receipt branding
    public string? ReceiptHeader2 { get; set; }
    public string? ReceiptHeader3 { get; set; }
    public string? ReceiptFooter { get; set; }                 // printed under the lines ("Thank you!")
    /// <summary>
    /// Holds the bytes ReceiptLogo.ToPbm writes; ReceiptLogo.FromPbm reads them back and returns
    /// null for anything else.
    /// </summary>
    public byte[]? ReceiptLogo { get; set; }                   // 1-bit PBM (P4); see ReceiptLogo
    public bool AllowDiscount { get; set; } = true;
    public bool IsSampleData { get; set; }                    // showcase data
    public bool ScanSound { get; set; } = true;               // a beep on every scan
    public string PaymentModes { get; set; } = string.Empty;     // e.g. "Cash, Card, EasyPaisa"
    /// <summary>The forms of business the owner has switched on, as a comma-separated list of keys.</summary>
    public string? BusinessFeatures { get; set; }
    public bool ReceiptBorders { get; set; } = true;          // ASCII rules around the receipt by default
    public int DefaultReturnDays { get; set; } = ReturnWindows.DefaultDays;
    /// <summary>The default for how a refund treats a proportional discount — a store policy, overridable
    /// per return at the till.</summary>
    public RefundDiscountMode RefundDiscountMode { get; set; }
    public int ExpiryWarnDays { get; set; } = 30;
    public string BusinessType { get; set; } = "general";     // "general", "pharmacy" or "clothing"
}
