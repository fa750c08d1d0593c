/*
 * Reads store settings and till counters as untracked snapshots; edits to the returned objects are
 * not saved through this context.
 */
using Microsoft.EntityFrameworkCore;
using Pos.Core.Abstractions;
using Pos.Core.Settings;

namespace Pos.Infrastructure.Persistence;

internal sealed class SettingsRepository : ISettingsRepository
{
    private readonly PosDbContext _db;

    public SettingsRepository(PosDbContext db)
    {
        _db = db;
    }

    public Task<StoreSettings?> GetStoreAsync(CancellationToken ct = default)
    {
        // No ordering is applied, so this returns whichever row comes first, or null if the table
        // is empty.
        return _db.Store.AsNoTracking().FirstOrDefaultAsync(ct);
    }

    public Task<Counter?> GetCounterAsync(int id, CancellationToken ct = default)
    {
        return _db.Counters.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, ct);
    }
}
