/*
 * Administers categories for the Items toolbar and the item form. It lists them with item counts,
 * adds, renames, reorders and deletes them, and sets return days per category. Every write answers
 * with a CategoryResult for the screen to read.
 */
namespace Pos.Core.Catalog;

/// <summary>Reads and writes the business's master category list — from the Items toolbar and
/// the item form's advanced section. A remove that would strand an item is refused, and the item's own
/// category menu refuses the same — one definition, never two.</summary>
public interface ICategoryAdmin
{
    /// <summary>Every category in display order, each with its item count.</summary>
    Task<IReadOnlyList<CategoryInfo>> CategoriesAsync(CancellationToken ct = default);

    /// <summary>
    /// Add and rename both take the name exactly as typed.
    /// </summary>
    Task<CategoryResult> AddAsync(string name, CancellationToken ct = default);
    Task<CategoryResult> RenameAsync(int id, string name, CancellationToken ct = default);

    /// <summary>Move one step along — -1 up, +1 down — the order the dropdown shows; off either end is refused.</summary>
    Task<CategoryResult> MoveAsync(int id, int delta, CancellationToken ct = default);

    /// <summary>
    /// Deletes by id; the answer comes back as the same result type the other writes use.
    /// </summary>
    Task<CategoryResult> DeleteAsync(int id, CancellationToken ct = default);

    /// <summary>Set (or clear) one category's default return window, in days. Null means no
    /// default — each item's own setting decides; a value must be zero or more.</summary>
    Task<CategoryResult> SetReturnDaysAsync(int id, int? days, CancellationToken ct = default);
}
