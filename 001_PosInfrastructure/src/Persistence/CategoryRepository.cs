/*
 * Reads product categories untracked for display and loads single ones tracked, so edits, adds and
 * removes wait in the shared context until it saves them.
 */
using Microsoft.EntityFrameworkCore;
using Pos.Core.Abstractions;
using Pos.Core.Catalog;

namespace Pos.Infrastructure.Persistence;

internal sealed class CategoryRepository : ICategoryRepository
{
    private readonly PosDbContext _db;

    public CategoryRepository(PosDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<Category>> ListAsync(CancellationToken ct = default)
    {
        // Categories with equal SortOrder fall back to alphabetical order by name.
        return await _db.Categories
            .AsNoTracking()
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .ToListAsync(ct);
    }

    public Task<Category?> GetForUpdateAsync(int id, CancellationToken ct = default)
    {
        // Tracked so edits persist on save; null if no id matches.
        return _db.Categories.FirstOrDefaultAsync(c => c.Id == id, ct);
    }

    public void Add(Category category)
    {
        _db.Categories.Add(category);
    }

    public void Remove(Category category)
    {
        _db.Categories.Remove(category);
    }
}
