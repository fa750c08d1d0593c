/*
 * Loads and saves the business type and feature overrides held in the store row, building a fresh
 * PosDbContext from the shared options on every call. GetAsync and SaveTypeAsync both pass the
 * type code through BusinessTypes.Find, while SaveOverridesAsync serialises the overrides through
 * BusinessProfile and leaves the type as stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Pos.Core.Settings;
using Pos.Licensing;

namespace Pos.Infrastructure.Persistence;

/// <summary>
/// EF Core-backed <see cref="IBusinessProfileStore"/>: reads and writes the `store` row.
/// The JSON-to-profile mapping lives in <see cref="BusinessProfile"/>; this class is just the
/// EF Core round trip around it.
/// </summary>
public sealed class BusinessProfileStore : IBusinessProfileStore
{
    private readonly DbContextOptions<PosDbContext> _options;

    public BusinessProfileStore(DbContextOptions<PosDbContext> options) => _options = options;

    public async Task<BusinessProfile> GetAsync(CancellationToken ct = default)
    {
        // Generate each context on demand rather than holding one per singleton instance.
        await using var db = new PosDbContext(_options);

        // The read changes nothing, so the query is untracked and projects only the two columns
        // the profile needs.
        var row = await db.Store.AsNoTracking()
            .Select(s => new { s.BusinessType, s.BusinessFeatures })
            .FirstOrDefaultAsync(ct);

        if (row is null) return BusinessProfile.Default; // a store row always exists; defensive only

        return new BusinessProfile(
            BusinessTypes.Find(row.BusinessType).Code, // normalise, so an unknown code never sticks
            BusinessProfile.ParseOverrides(row.BusinessFeatures));
    }

    /// <summary>
    /// Writes only the feature overrides; the business type column is left alone.
    /// Throws when there is no store row in the database.
    /// </summary>
    public async Task SaveOverridesAsync(
        IReadOnlyDictionary<string, bool> overrides, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        var store = await db.Store.FirstOrDefaultAsync(ct)
                    ?? throw new InvalidOperationException(
                        "The store isn't set up in the database.");

        // The stored type is used only to build the profile whose OverridesJson produces the
        // column value; it is neither normalised nor changed.
        store.BusinessFeatures = new BusinessProfile(store.BusinessType, overrides).OverridesJson();

        // Only BusinessFeatures was modified on the tracked entity, so that is the column this
        // save writes.
        await db.SaveChangesAsync(ct);
    }

    public async Task<bool> SaveTypeAsync(string businessType, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);

        var store = await db.Store.FirstOrDefaultAsync(ct);
        // Unlike SaveOverridesAsync, a missing store row is reported by returning false instead of
        // throwing.
        if (store is null) return false;

        // Normalised here, so an unknown code can never be persisted.
        store.BusinessType = BusinessTypes.Find(businessType).Code;
        await db.SaveChangesAsync(ct);
        return true;
    }
}
