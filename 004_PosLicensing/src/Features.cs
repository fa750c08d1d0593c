namespace Pos.Licensing;

/// <summary>
/// The features a licence can cover (licensing.md section 4) and the
/// codes they are read under. Plans are picked on the website; a feature a
/// plan does not include stays unavailable, though everything stays viewable.
/// </summary>
public static class Features
{
    /// <summary>Print barcode labels.</summary>
    public const string Labels = "labels";

    /// <summary>Discounts off a bill, with the audit log.</summary>
    public const string Discounts = "discounts";

    /// <summary>Cloud backup.</summary>
    public const string CloudBackup = "cloud_backup";

    /// <summary>Suppliers, who an item came from.</summary>
    public const string Suppliers = "suppliers";

    /// <summary>Every feature, for the plans page and the support tools.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<(string Code, string Name)> All =
    [
        (Labels, "Barcode labels"),
        (Discounts, "Discounts"),
        (CloudBackup, "Cloud backup"),
        (Suppliers, "Suppliers"),
    ];
}
