/*
 * Lists the reasons a save can be refused, which DataConflictException carries, and defines the
 * category repository working set.
 */
using Pos.Core.Catalog;

namespace Pos.Core.Abstractions;

public enum DataConflict { DuplicateBarcode, DuplicateBillNumber, DuplicateCategoryName, DuplicateRackName, PriceNotPositive, CostNegative, InvalidValue, MissingReference, InUse }

public interface ICategoryRepository
{
    Task<IReadOnlyList<Category>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns a Category rather than a nullable one, unlike the rack lookup.
    /// </summary>
    Task<Category> GetForUpdateAsync(int id, CancellationToken ct = default);
    void Add(Category category);
    void Remove(Category category);
}
