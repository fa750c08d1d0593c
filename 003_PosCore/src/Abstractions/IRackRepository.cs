/*
 * Defines the rack repository working set. Unlike the category lookup, GetForUpdateAsync here can
 * return null.
 */
using Pos.Core.Catalog;

namespace Pos.Core.Abstractions;

public interface IRackRepository
{
    Task<IReadOnlyList<Rack>> ListAsync(CancellationToken ct = default);
    Task<Rack?> GetForUpdateAsync(int id, CancellationToken ct = default);
    void Add(Rack rack);
    void Remove(Rack rack);
}
