/*
 * Loads expiry data in two queries: every row of FefoBatches (the dated lines of posted goods
 * receipts), then the products that track expiry or own a batch. It also loads the store's warning
 * days. Each call builds and disposes its own context from the stored options.
 */
using Microsoft.EntityFrameworkCore;
using Pos.Core.Inventory;

namespace Pos.Infrastructure.Persistence;

/// <summary>
/// Reads expiry data by querying FefoBatches and Product separately and
/// joining in memory.
/// </summary>
public sealed class ExpiryStore : IExpiryStore
{
    private readonly DbContextOptions<PosDbContext> _options;

    public ExpiryStore(DbContextOptions<PosDbContext> options)
    {
        _options = options;
    }

    public async Task<(IReadOnlyList<ExpiryProduct> Products, IReadOnlyList<ExpiryBatch> Batches)> LoadAsync(
        CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);

        var batches = await db.FefoBatches.ToListAsync(ct);

        // Batch product ids widen the product filter, so a product with batches still appears when
        // TrackExpiry is false.
        var datedIds = batches.Select(b => b.ProductId).Distinct().ToList();
        var products = await db.Products
            .AsNoTracking()
            .Where(p => p.TrackExpiry || datedIds.Contains(p.Id))
            .ToListAsync(ct);
        var projected = products
            .Select(p => new ExpiryProduct(p.Id, p.Name, p.Unit, p.StockQty, p.Barcode, p.TrackExpiry, p.PackSizes))
            .ToList();
        return (projected, batches);
    }

    public async Task<int> WarnDaysAsync(CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        var days = await db.Store.AsNoTracking()
            .Select(s => (int?)s.ExpiryWarnDays)
            .FirstOrDefaultAsync(ct);
        // Null, from no store row, falls back to 30; a stored 14 returns 14.
        return days ?? ExpiryRules.DefaultWarnDays;
    }
}
