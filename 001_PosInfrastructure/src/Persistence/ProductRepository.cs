/*
 * Reads and adds products on the unit's shared context: tracked single-product loads, a barcode
 * lookup across products and their packs, an untracked sorted list, and reservation of store
 * barcodes from a database counter. Add only starts tracking a product, and the unit's
 * SaveChangesAsync writes it.
 */
using System.Data;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Pos.Core.Abstractions;
using Pos.Core.Catalog;

namespace Pos.Infrastructure.Persistence;

internal sealed class ProductRepository : IProductRepository
{
    private readonly PosDbContext _db;

    public ProductRepository(PosDbContext db) => _db = db;

    /// <summary>
    /// Tracked, with Category and Packs loaded, so edits can be saved through the unit.
    /// </summary>
    public Task<Product?> GetAsync(int id, CancellationToken ct = default) =>
        _db.Products
           .Include(p => p.Category)
           .Include(p => p.Packs)
           .FirstOrDefaultAsync(p => p.Id == id, ct);

    /// <summary>
    /// Matches the product's own barcode or any of its packs' barcodes; Category and Packs are not
    /// included.
    /// </summary>
    public Task<Product?> FindByBarcodeAsync(string barcode,
        CancellationToken ct = default) =>
        _db.Products
           .FirstOrDefaultAsync(p => p.Barcode == barcode
                                     || p.Packs.Any(k => k.Barcode == barcode), ct);

    /// <summary>
    /// AsSplitQuery loads products, categories and packs in separate queries instead of one join
    /// that repeats each product for every pack; Name and then Id keeps ties stable.
    /// </summary>
    public async Task<IReadOnlyList<Product>> ListAsync(CancellationToken ct = default) =>
        await _db.Products
                 .AsNoTracking()
                 .Include(p => p.Category)
                 .Include(p => p.Packs)
                 .AsSplitQuery()
                 .OrderBy(p => p.Name)
                 .ThenBy(p => p.Id)
                 .ToListAsync(ct);

    public void Add(Product product) => _db.Products.Add(product);

    /// <summary>
    /// Reserves the next store barcode. The counter is one UPDATE … RETURNING
    /// statement, so no matter how many tills reserve at once each UPDATE
    /// takes the row lock in turn and reads back its own value — the numbers
    /// come out unique and monotonic without any application-level locking.
    /// Runs on the context's connection, opening it if needed.
    /// The emitted code is then checked against every stored barcode;
    /// on the (rare) collision with a code typed by a cashier the
    /// reservation is retried.  Without the check a clash would surface
    /// later as a unique-violation 409 to whichever product went in
    /// second -- one arbitrary create failing for what is really our
    /// bookkeeping, which the operator could never understand or fix.
    /// </summary>
    public async Task<string> TakeNextStoreBarcodeAsync(
        CancellationToken ct = default)
    {
        var conn = _db.Database.GetDbConnection();
        // Records whether this method opened the connection, so the finally block closes only one
        // it opened and leaves a caller's already open connection alone.
        var opened = conn.State != ConnectionState.Open;
        if (opened) await conn.OpenAsync(ct);
        try
        {
            for (;;)
            {
                await using var cmd = conn.CreateCommand();
                cmd.CommandText =
                    "update store_barcode_sequence "
                    + "set next_value = next_value + 1 "
                    + "where id = 1 returning next_value - 1";
                // The statement returns the value from before the increment: if next_value is 42,
                // it becomes 43 and 42 is formatted.
                var value = (long)(await cmd.ExecuteScalarAsync(ct))!;
                var code = Barcodes.FormatStore(value);
                // On a clash this number stays used up, and the loop reserves the next one.
                var clash = await _db.Products.AnyAsync(
                    p => p.Barcode == code, ct);
                // The loop ends only when a formatted code matches no stored product barcode.
                if (!clash) return code;
            }
        }
        finally
        {
            if (opened) await conn.CloseAsync();
        }
    }
}
