/*
 * Checks a proposed category name and holds the messages shown for category errors. Validate
 * returns null for an acceptable name, or else the first failing message: empty after trimming,
 * longer than NameMax, or equal to another category's name when case and surrounding spaces are
 * ignored.
 */
namespace Pos.Core.Catalog;

/// <summary>
/// What a category may be called.
/// </summary>
public static class CategoryRules
{
    public const int NameMax = 40;

    public const string NameRequired = "Enter a category name";
    public static readonly string NameTooLong = $"Use {NameMax} characters or fewer";

    public static string NameTaken(string name) => "There is already a category called “" + name + "”";

    public static string HasProducts(int count) => count == 1
        ? "It has 1 product. Move it to another category first."
        : $"It has {count} products. Move them to another category first.";

    /// <param name="renamingId">The row being renamed, so it does not collide with itself.</param>
    public static string? Validate(string name, IEnumerable<Category> existing, int? renamingId = null)
    {
        // A null name is treated as empty and gets NameRequired.
        var trimmed = name?.Trim() ?? string.Empty;

        if (trimmed.Length == 0)
        {
            return NameRequired;
        }

        // Length is counted after trimming, so 41 characters give NameTooLong while 40 pass.
        if (trimmed.Length > NameMax)
        {
            return NameTooLong;
        }

        // A null renamingId matches no Id, so when creating every row is compared. The message
        // quotes the clashing name exactly as it is stored.
        var clash = existing.FirstOrDefault(c => c.Id != renamingId
            && string.Equals(c.Name.Trim(), trimmed, StringComparison.OrdinalIgnoreCase));

        return clash is null ? null : NameTaken(clash.Name);
    }
}
