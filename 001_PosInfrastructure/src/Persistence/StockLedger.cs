/*
 * Records stock changes against the products table and keeps a movement row for each one.
 * ApplyAsync wraps ApplyInTransactionAsync in its own transaction and never allows stock below
 * zero; other callers open the transaction themselves and may allow it. ApplyInTransactionAsync
 * runs one conditional UPDATE that both changes the quantity and returns before and after. It then
 * saves the movement through the same context, so both land in one transaction. HistoryAsync reads
 * recent movements back with product names.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Pos.Core.Inventory;

namespace Pos.Infrastructure.Persistence;

/// <summary>EF-backed ledger. Correctness is decided by a conditional UPDATE
/// inside the open transaction, not by reading stock back afterwards.</summary>
public sealed class StockLedger(DbContextOptions<PosDbContext> options) : IStockLedger
{
    public async Task<StockChangeResult> ApplyAsync(StockChange change, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        var tx = await db.Database.BeginTransactionAsync(ct);
        try
        {
            var result = await ApplyInTransactionAsync(db, change, allowBelowZero: false, ct);
            // Only an applied change commits; a refused change or a missing product rolls back. If
            // ApplyInTransactionAsync throws, the transaction is disposed uncommitted, which rolls
            // it back.
            if (result is StockChangeResult.Applied) await tx.CommitAsync(ct);
            else await tx.RollbackAsync(ct);
            return result;
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Applies the change on a context whose transaction is already open. No transaction of
    /// its own: the caller wraps this together with something that must land with it, and the
    /// stock and money must commit or roll back as one unit. Throws when the change is zero
    /// and when no transaction is open.
    /// </summary>
    public static async Task<StockChangeResult> ApplyInTransactionAsync(
        PosDbContext db, StockChange change, bool allowBelowZero, CancellationToken ct)
    {
        if (change.Delta == 0)
            throw new ArgumentException("A stock change must not be zero.", nameof(change));

        var connection = db.Database.GetDbConnection();
        var transaction = db.Database.CurrentTransaction?.GetDbTransaction()
            ?? throw new InvalidOperationException("Stock changes must run inside a transaction.");

        decimal before, after;
        await using (var update = connection.CreateCommand())
        {
            update.Transaction = transaction;
            // The check and the write are one statement, so no separate read can go stale in
            // between. RETURNING sees the new quantity, so subtracting delta recovers the old one:
            // stock 5 with delta -3 becomes 2 and returns 5, 2, while delta -7 fails the check and
            // updates nothing.
            update.CommandText =
                "update products set stock_qty = stock_qty + @delta " +
                "where id = @id and (@allow or stock_qty + @delta >= 0) " +
                "returning stock_qty - @delta, stock_qty";
            Add(update, "delta", change.Delta);
            Add(update, "id", change.ProductId);
            Add(update, "allow", allowBelowZero);
            await using var reader = await update.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct))
            {
                // The reader is closed first so the connection is free for the follow-up query.
                // That query tells a missing product apart from one that would go below zero, and
                // reports the current quantity.
                await reader.CloseAsync();
                var current = await db.Products.Where(p => p.Id == change.ProductId).Select(p => (decimal?)p.StockQty)
                    .FirstOrDefaultAsync(ct);
                return current is null ? new StockChangeResult.ProductMissing()
                    : new StockChangeResult.WouldGoBelowZero(current.Value);
            }
            before = reader.GetDecimal(0);
            after = reader.GetDecimal(1);
        }

        var movement = new StockMovement
        {
            ProductId = change.ProductId,
            Kind = change.Kind,
            Delta = change.Delta,
            QtyBefore = before,
            QtyAfter = after,
            Reason = change.Reason,
            Note = change.Note,
            SaleId = change.SaleId,
            GoodsReceiptId = change.GoodsReceiptId,
            SupplierReturnId = change.SupplierReturnId,
            UserName = change.UserName,
            CounterId = change.CounterId
        };
        db.StockMovements.Add(movement);
        // Saving through the same context puts the movement inside the caller's transaction;
        // movement.Id is read after the save so it carries the assigned value.
        await db.SaveChangesAsync(ct);
        return new StockChangeResult.Applied(before, after, movement.Id);
    }

    /// <summary>Newest first, with the product's current name. The limit is a memory bound
    /// for the screen, not a claim about the data.</summary>
    public const int HistoryLimit = 5000;

    public async Task<IReadOnlyList<MovementItem>> HistoryAsync(DateTime sinceUtc, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        // The 5000-row limit is applied before the join. Movements with no matching product row
        // drop out of the inner join, so fewer rows can come back.
        var rows = await db.StockMovements.AsNoTracking()
            .Where(m => m.CreatedAtUtc >= sinceUtc)
            .OrderByDescending(m => m.CreatedAtUtc).Take(HistoryLimit)
            .Join(db.Products.AsNoTracking(), m => m.ProductId, p => p.Id, (m, p) => new
            {
                m, p.Name, p.Unit, Counter = m.Counter.Name,
                BillNo = db.Sales.Where(s => s.Id == m.SaleId).Select(s => s.BillNo).FirstOrDefault()
            })
            .ToListAsync(ct);
        return rows.Select(x => new MovementItem(x.m.Id, x.m.CreatedAtUtc, x.m.ProductId, x.Name, x.Unit,
            x.m.Kind, x.m.Delta, x.m.Reason, x.m.Note, x.BillNo, x.m.QtyAfter, x.m.UserName, x.Counter)).ToList();
    }

    private static void Add(System.Data.Common.DbCommand command, string name, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }
}
