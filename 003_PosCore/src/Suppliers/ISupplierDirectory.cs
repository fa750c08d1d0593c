/*
 * Serves the supplier screen: the list, one supplier, and a single save for both add and edit.
 */
namespace Pos.Core.Suppliers;

/// <summary>The supplier screen's data.</summary>
public interface ISupplierDirectory
{
    /// <summary>
    /// Explains why the screen is read-only for this user.
    /// </summary>
    string WhyReadOnly { get; }

    /// <summary>
    /// Summary rows for the list. GetAsync returns the full record, or null for an unknown id.
    /// </summary>
    Task<IReadOnlyList<SupplierListItem>> ListAsync(CancellationToken ct = default);
    Task<Supplier?> GetAsync(int id, CancellationToken ct = default);

    /// <summary>One door for add and edit: a null id is an add, and an id with a rowVersion is an edit the store
    /// refuses when that supplier changed since the form opened. <paramref name="saveAnyway"/> saves past a
    /// duplicate-name warning.</summary>
    Task<SaveSupplierResult> SaveAsync(
        SupplierDraft draft, int? id, uint rowVersion = 0, bool saveAnyway = false, CancellationToken ct = default);
}
