/*
 * Reads shelf racks untracked, sorted by name, and loads single racks tracked; adds, removes and
 * edits stay pending in the shared context until it saves.
 */
using Microsoft.EntityFrameworkCore;
using Pos.Core.Abstractions;
using Pos.Core.Catalog;

namespace Pos.Infrastructure.Persistence;

internal sealed class RackRepository : IRackRepository
{
    private readonly PosDbContext _db;

    public RackRepository(PosDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<Rack>> ListAsync(CancellationToken ct = default)
    {
        return await _db.Racks
            .AsNoTracking()
            .OrderBy(r => r.Name)
            .ToListAsync(ct);
    }

    public Task<Rack?> GetForUpdateAsync(int id, CancellationToken ct = default)
    {
        // Tracking lets changed fields be written on the next save; returns null for an unknown
        // id.
        return _db.Racks.FirstOrDefaultAsync(r => r.Id == id, ct);
    }

    public void Add(Rack rack)
    {
        _db.Racks.Add(rack);
    }

    public void Remove(Rack rack)
    {
        _db.Racks.Remove(rack);
    }
}
