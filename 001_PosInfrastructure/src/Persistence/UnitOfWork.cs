/*
 * Groups the product, category, rack, settings and stock repositories over one PosDbContext, so
 * work done through any of them is written by a single SaveChangesAsync call. Save failures become
 * domain exceptions: concurrency failures turn into ConcurrencyConflictException, and known
 * PostgreSQL constraint violations turn into DataConflictException through Translate, which
 * SupplierStore also calls. ExecuteInTransactionAsync runs a caller's work in a transaction under
 * EF's execution strategy. The unit owns the context and disposes it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using Pos.Core.Abstractions;
using Pos.Core.Catalog;
using Pos.Core.Inventory;

namespace Pos.Infrastructure.Persistence;

public sealed class UnitOfWork : IUnitOfWork, IAsyncDisposable
{
    private readonly PosDbContext _db;

    public UnitOfWork(PosDbContext db)
    {
        // Every repository gets this same context instance, so their tracked changes form one
        // change set on one connection.
        _db = db;
        Products = new ProductRepository(db);
        Categories = new CategoryRepository(db);
        Racks = new RackRepository(db);
        Settings = new SettingsRepository(db);
        Stock = new StockRepository(db);
    }

    public IProductRepository Products { get; }
    public ICategoryRepository Categories { get; }
    public IRackRepository Racks { get; }
    public ISettingsRepository Settings { get; }
    public IStockRepository Stock { get; }

    public async Task<int> SaveChangesAsync(CancellationToken ct = default)
    {
        try
        {
            return await _db.SaveChangesAsync(ct);
        }
        // Optimistic concurrency: another operator saved this row since it
        // was read. A domain fact — surface it as the cross-host conflict
        // type, not a leaked EF type the API cannot map.
        catch (DbUpdateConcurrencyException ex)
        {
            throw new ConcurrencyConflictException(ex);
        }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException pg)
        {
            var mapped = Translate(pg);
            if (mapped is not null) throw mapped;
            // PostgreSQL errors that Translate does not map are rethrown as the original
            // DbUpdateException.
            throw;
        }
    }

    /// <summary>
    /// Maps a PostgreSQL constraint violation to a domain conflict. A barcode
    /// that fails its CHECK or UNIQUE constraint must not surface as a 500 —
    /// the cashier needs to know why, the same way a duplicate is reported.
    /// </summary>
    internal static DataConflictException? Translate(PostgresException pg)
    {
        // A missing constraint name becomes empty, which matches no named case and so falls to
        // each inner switch's default.
        var constraint = pg.ConstraintName ?? string.Empty;
        // Example: a unique violation on "ux_sales_bill_no" gives BillExists, a unique violation
        // on any other constraint gives Invalid, and an error outside these four SQL states gives
        // null, so the caller rethrows it.
        DataConflict? conflict = pg.SqlState switch
        {
            PostgresErrorCodes.UniqueViolation => constraint switch
            {
                "ux_products_barcode" => DataConflict.DuplicateBarcode,
                // Same discipline as the barcode: a duplicate bill number is
                // a clear, recoverable conflict, never a 500.
                "ux_sales_bill_no" => DataConflict.DuplicateBillNumber,
                "ux_categories_name" => DataConflict.DuplicateCategoryName,
                "ux_racks_name" => DataConflict.DuplicateRackName,
                _ => DataConflict.InvalidValue,
            },
            PostgresErrorCodes.CheckViolation => constraint switch
            {
                "ck_products_price_positive" => DataConflict.PriceNotPositive,
                "ck_products_cost_non_negative" => DataConflict.CostNegative,
                _ => DataConflict.InvalidValue,
            },
            // A delete blocked by a foreign key is reported as a conflict so
            // the operator sees the row is still in use, not a leaked 500.
            PostgresErrorCodes.ForeignKeyViolation =>
                pg.MessageText.Contains("still referenced", StringComparison.Ordinal)
                    ? DataConflict.InUse
                    : DataConflict.InUse,
            PostgresErrorCodes.NotNullViolation => DataConflict.InvalidValue,
            _ => null,
        };
        // Returned rather than thrown, so each caller decides whether to throw it; the constraint
        // name and the PostgreSQL error travel with it.
        return conflict is { } c
            ? new DataConflictException(c, constraint, pg)
            : null;
    }

    /// <summary>
    /// Runs <paramref name="work"/> under a transaction inside the execution
    /// strategy, so the whole unit commits atomically or not at all.
    /// </summary>
    public async Task ExecuteInTransactionAsync(
        Func<CancellationToken, Task> work, CancellationToken ct = default)
    {
        // The strategy may run the delegate again after a transient failure, so the transaction
        // begins inside it and the work must tolerate being run more than once.
        await _db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var tx = await _db.Database.BeginTransactionAsync(ct);
            await work(ct);
            // If the work throws, the commit is skipped, and disposing tx rolls the work back.
            await tx.CommitAsync(ct);
        });
    }

    /// <summary>
    /// Disposing the unit disposes the context it was given, so that context cannot be used
    /// afterwards.
    /// </summary>
    public ValueTask DisposeAsync() => _db.DisposeAsync();
}

/// <summary>
/// Applies stock changes through the stock ledger on the unit's context.
/// </summary>
internal sealed class StockRepository : IStockRepository
{
    private readonly PosDbContext _db;

    public StockRepository(PosDbContext db) => _db = db;

    /// <summary>
    /// Passes the unit's own context, so stock changes share the connection and change set of the
    /// other repositories.
    /// </summary>
    public Task<StockChangeResult> ApplyAsync(StockChange change,
        CancellationToken ct = default) =>
        StockLedger.ApplyInTransactionAsync(_db, change, allowBelowZero: false, ct);
}
