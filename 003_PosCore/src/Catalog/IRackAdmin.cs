/*
 * Administers racks for the screen: list, add, rename and delete, each write answering with a
 * RackResult. Unlike categories, racks have no reordering.
 */
namespace Pos.Core.Catalog;

/// <summary>Reads and writes the master rack list. Delete refuses a rack with items on it.</summary>
public interface IRackAdmin
{
    Task<IReadOnlyList<RackInfo>> RacksAsync(CancellationToken ct = default);
    Task<RackResult> AddAsync(string name, CancellationToken ct = default);
    Task<RackResult> RenameAsync(int id, string name, CancellationToken ct = default);
    Task<RackResult> DeleteAsync(int id, CancellationToken ct = default);
}
