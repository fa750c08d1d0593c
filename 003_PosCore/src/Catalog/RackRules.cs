/*
 * Checks rack names and builds the messages shown to the user: required, too long, already taken,
 * or still holding products.
 */
namespace Pos.Core.Catalog;

public static class RackRules
{
    public const int NameMax = 20;
    public const string NameRequired = "Enter a rack name, for example B-3";
    public const string NameTooLong = "Use 20 characters or fewer, for example B-3";

    public static string NameTaken(string name) => $"There is already a rack called “{name}”";
    /// <summary>
    /// Uses the singular wording for exactly one product and the plural for any other count.
    /// </summary>
    public static string HasProducts(int count) =>
        count == 1 ? "1 product is kept here. Move it to another rack first." : $"{count} products are kept here. Move them to another rack first.";

    /// <summary>
    /// First reason the name won't do, else null. Compared trimmed and without
    /// case — a second "b-3" is the same place.
    /// </summary>
    public static string? Validate(string? name, IEnumerable<Rack> existing, int? renamingId = null)
    {
        // Null and whitespace both become empty and get NameRequired. Length is measured after
        // trimming, so "  B-3  " counts as 3.
        var trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length == 0) return NameRequired;
        if (trimmed.Length > NameMax) return NameTooLong;

        // Leaving out renamingId lets a rack keep or recase its own name, so renaming "B-3" to
        // "b-3" passes. When it is null, no rack is excluded.
        var taken = existing.FirstOrDefault(r => r.Id != renamingId
            && string.Equals(r.Name.Trim(), trimmed, StringComparison.OrdinalIgnoreCase));
        // The message quotes the existing rack's stored spelling, not the typed one.
        return taken is null ? null : NameTaken(taken.Name);
    }
}
