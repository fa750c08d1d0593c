/*
 * Files and reads customer returns against a sale in PostgreSQL, each call on its own short-lived
 * context. LoadAsync collects a bill with its lines, the quantity each line has already returned,
 * earlier returns, and each item's return window and category. SaveAsync opens a transaction,
 * locks the products being restocked, and hands over to SaveInTransactionAsync, which locks the
 * sale row, checks the quantity and refund limits, takes a return number from the till, saves the
 * return and posts restock movements. Product rows are locked before the sale row, and the till
 * row only after both.
 */
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Pos.Core.Catalog;
using Pos.Core.Inventory;
using Pos.Core.Sales;
using Pos.Core.Settings;

namespace Pos.Infrastructure.Persistence;

/// <summary>
/// Stores customer returns. A return is filed in one transaction, because it puts
/// stock back, takes a number from the till and banks a refund, and shouldn't end
/// half done.
///
/// While the bill row is locked this checks for itself that no item comes back more
/// times than it was sold, and that the refunds across all returns of the bill don't
/// add up to more than the bill's total, because a second cashier processing the
/// same receipt passes the screen's own check every time.
/// </summary>
public sealed class ReturnsStore : IReturnsStore
{
    /// <summary>
    /// Only the options are kept, and every method builds and disposes its own PosDbContext, so no
    /// tracked entities carry over between calls.
    /// </summary>
    private readonly DbContextOptions<PosDbContext> _options;

    public ReturnsStore(DbContextOptions<PosDbContext> options)
    {
        _options = options;
    }

    public async Task<ReturnContext?> LoadAsync(long saleId, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);

        // Lines are ordered by Id so the returnable lines come out in the order they were rung up.
        var sale = await db.Sales.AsNoTracking()
            .Include(s => s.Lines.OrderBy(l => l.Id))
            .Include(s => s.Counter)
            .FirstOrDefaultAsync(s => s.Id == saleId, ct);
        // An unknown sale id gives null rather than an exception.
        if (sale is null) return null;

        // A line can go back in parts, and each part is a return of its own, so the
        // parts are added up per sale line.
        var returned = await db.ReturnLines.AsNoTracking()
            .Join(db.Returns, l => l.ReturnId, r => r.Id, (l, r) => new { l, r })
            .Where(x => x.r.SaleId == saleId)
            .GroupBy(x => x.l.SaleLineId)
            .Select(g => new { SaleLineId = g.Key, Qty = g.Sum(x => x.l.Qty) })
            .ToDictionaryAsync(x => x.SaleLineId, x => x.Qty, ct);

        // The final flag is true for returns that carry an exchange sale id.
        var returns = await db.Returns.AsNoTracking()
            .Where(r => r.SaleId == saleId)
            .OrderBy(r => r.Id)
            .Select(r => new ReturnSummary(r.Id, r.ReturnNo, r.CreatedAtUtc, r.Lines.Sum(l => l.Qty),
                r.RefundTotal, r.Cashier, r.ExchangeSaleId != null))
            .ToListAsync(ct);

        // Each item's return window comes from its category, falling back to the
        // store's default.
        var settings = await db.Store.AsNoTracking().FirstOrDefaultAsync(ct);
        // With no store settings row, items whose category gives no window fall back to 7 days.
        var defaultDays = settings?.DefaultReturnDays ?? ReturnWindows.DefaultDays;

        var productIds = sale.Lines.Select(l => l.ProductId).Distinct().ToList();
        var categories = await db.Products.AsNoTracking()
            .Join(db.Categories, p => p.CategoryId, c => c.Id, (p, c) => new { p, c })
            .Where(x => productIds.Contains(x.p.Id))
            .Select(x => new { x.p.Id, x.c.Name, x.c.ReturnDays })
            .ToDictionaryAsync(x => x.Id, ct);

        // The name of each item's single-tablet pack, used to spell out lines sold in packs.
        var smallest = await db.ProductPacks.AsNoTracking()
            .Where(k => productIds.Contains(k.ProductId) && k.Tablets == 1)
            .ToDictionaryAsync(k => k.ProductId, k => k.Name, ct);

        var lines = sale.Lines.Select(l =>
        {
            // A product with no category row leaves cat null, so the line is labelled "Products"
            // and uses the default window.
            categories.TryGetValue(l.ProductId, out var cat);
            // returned.GetValueOrDefault gives 0 for a line never returned; e.g. sold 4 with 1
            // back earlier passes 4 and 1.
            return new ReturnableLine(
                l.Id, l.ProductId, l.NameSnapshot, l.UnitPrice, l.Qty,
                returned.GetValueOrDefault(l.Id), l.Amount,
                cat?.Name ?? "Products",
                cat?.ReturnDays ?? defaultDays,
                l.PackText,
                l.PackText is null ? null : PackSizes.Plural(smallest.GetValueOrDefault(l.ProductId) ?? "Tablet"));
        }).ToList();

        // A sale with no counter gets an empty counter name rather than null.
        var detail = new SaleDetail(sale, sale.Counter?.Name ?? string.Empty);
        // The third argument adds up every earlier return's refund for this bill, and is 0 when
        // there are none.
        return new ReturnContext(detail, lines, returns.Sum(r => r.Total),
            settings?.RefundDiscountMode ?? default(RefundDiscountMode), returns);
    }

    public async Task<SaleReturn> SaveAsync(NewReturn ret, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        // Disposing tx without a commit rolls it back, so any exception below undoes the locks,
        // the till number and any saved rows together.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Raw commands use EF's own connection and transaction, so their row locks and updates sit
        // in the same unit of work as SaveChanges.
        var connection = db.Database.GetDbConnection();
        var transaction = tx.GetDbTransaction();

        // Products that go back on the shelf are locked first, so two returns can't
        // race on the same stock.
        await LockProductsAsync(connection, transaction,
            ret.Lines.Where(l => l.Restock).Select(l => l.ProductId), ct);

        var saved = await SaveInTransactionAsync(db, connection, transaction, ret,
            exchangeSaleId: null, ct);

        await tx.CommitAsync(ct);
        return saved;
    }

    // Locks the distinct product rows in id order with "FOR NO KEY UPDATE". Empty input
    // short-circuits with no round-trip. The DbCommand lifetime is owned here.
    internal static async Task LockProductsAsync(
        DbConnection connection, DbTransaction transaction,
        IEnumerable<int> productIds, CancellationToken ct)
    {
        // Several lines for one product collapse to one id, and sorting means concurrent returns
        // take the locks in the same order, so they wait on each other rather than deadlock.
        var ids = productIds.Distinct().Order().ToArray();
        if (ids.Length == 0) return;

        await using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = "select id from products where id = any(@ids) order by id for no key update";
        // Npgsql accepts int[] directly for `= any(@ids)`. No manual literal built.
        Add(cmd, "ids", ids);
        await using var rows = await cmd.ExecuteReaderAsync(ct);
        while (await rows.ReadAsync(ct)) { /* drain; only the row-lock side effect matters */ }
    }

    // File one return using the caller's open transaction and `db`. Does NOT commit or
    // dispose; the caller owns the transaction's lifecycle.
    // exchangeSaleId is stored on the return as given.
    internal static async Task<SaleReturn> SaveInTransactionAsync(
        PosDbContext db, DbConnection connection, DbTransaction transaction,
        NewReturn ret, long? exchangeSaleId, CancellationToken ct)
    {
        // An empty return is refused before any row is locked.
        if (ret.Lines.Count == 0)
            throw new ReturnRefusedException("Choose at least one item to return");

        // Through the connection rather than EF's own query, which is built for a plain
        // SELECT and can't carry FOR UPDATE.
        decimal originalTotal;
        await using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // Locking the sale row makes every return of the same bill queue here, so the two
            // guards below see the earlier return's committed lines and refunds.
            cmd.CommandText = "select total from sales where id = @id for update";
            Add(cmd, "id", ret.SaleId);
            // No matching sale gives a null scalar, which is turned into a refusal.
            var value = await cmd.ExecuteScalarAsync(ct)
                ?? throw new ReturnRefusedException("The original bill can't be found");
            originalTotal = (decimal)value;
        }

        // Guard 1: across every return of this bill, nothing comes back more times than
        // it went out. The per-return screen check is a convenience; this one is the rule.
        var sold = await db.SaleLines.AsNoTracking()
            .Where(l => l.SaleId == ret.SaleId)
            .ToDictionaryAsync(l => l.Id, ct);

        var returned = await db.ReturnLines.AsNoTracking()
            .Join(db.Returns, l => l.ReturnId, r => r.Id, (l, r) => new { l, r })
            .Where(x => x.r.SaleId == ret.SaleId)
            .GroupBy(x => x.l.SaleLineId)
            .Select(g => new { SaleLineId = g.Key, Qty = g.Sum(x => x.l.Qty) })
            .ToDictionaryAsync(x => x.SaleLineId, x => x.Qty, ct);

        // Grouping by sale line means two entries for the same line are checked together against
        // what is left.
        foreach (var group in ret.Lines.GroupBy(l => l.SaleLineId))
        {
            if (!sold.TryGetValue(group.Key, out var line))
                throw new ReturnRefusedException("An item isn't on this bill");

            if (group.Any(l => l.ProductId != line.ProductId))
                throw new ReturnRefusedException("An item doesn't match the bill's line");

            if (group.Any(l => l.Qty <= 0))
                throw new ReturnRefusedException("Each item must come back at least once");

            // Example: sold 5, already returned 3, so left is 2; asking for 1 and 2 in one return
            // sums to 3 and is refused, with 2 reported as left.
            var left = line.Qty - returned.GetValueOrDefault(group.Key);
            if (group.Sum(l => l.Qty) > left)
                throw new ReturnRefusedException(ReturnRules.TooMany(line.NameSnapshot, Math.Max(0, left)));
        }

        // Guard 2: across every return of this bill, refunds can't add up to more than
        // the bill's total.
        var alreadyRefunded = await db.Returns.AsNoTracking()
            .Where(r => r.SaleId == ret.SaleId)
            .SumAsync(r => (decimal?)r.RefundTotal, ct);

        // The test is strict, so refunds may reach the total exactly: bill 100, refunded 60, a new
        // 40 passes but 41 is refused.
        if (alreadyRefunded.GetValueOrDefault() + ret.Total > originalTotal)
            throw new ReturnRefusedException(
                "The refund would be more than the bill brought in");

        int counterNumber;
        long rawSeq;
        await using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // The update hands back both halves of the number, so two tills can't be
            // given the same one and there's no gap to fill in afterwards.
            cmd.CommandText = "update counters set next_return_seq = next_return_seq + 1 where id = @id "
                            + "returning number, next_return_seq - 1";
            Add(cmd, "id", ret.CounterId);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // No row means the counter id doesn't exist, which is treated as a setup error rather
            // than a refusal.
            if (!await reader.ReadAsync(ct))
                throw new InvalidOperationException($"Counter {ret.CounterId} isn't set up in the store database.");

            counterNumber = reader.GetInt32(0);
            rawSeq = reader.GetInt64(1);
        }

        // The increment has already happened; the throw leaves it uncommitted, so in SaveAsync it
        // rolls back with everything else.
        if (rawSeq > BillNumbers.MaxSequence)
            throw new InvalidOperationException("This counter has used all its return numbers.");

        // The total and line amounts are stored as the caller sent them; only the per-bill refund
        // total was checked above.
        var returnRow = new SaleReturn
        {
            ReturnNo       = ReturnNumbers.Format(counterNumber, rawSeq),
            SaleId         = ret.SaleId,
            BillNo         = ret.BillNo,
            CounterId      = ret.CounterId,
            Cashier        = ret.Cashier,
            Reason         = ret.Reason,
            RefundTotal    = ret.Total,
            ExchangeSaleId = exchangeSaleId,
            Lines          = ret.Lines.Select(l => new ReturnLine
            {
                SaleLineId  = l.SaleLineId,
                ProductId   = l.ProductId,
                NameSnapshot = l.Name,
                Qty          = l.Qty,
                UnitRefund   = l.UnitRefund,
                Amount       = l.Amount,
                Restocked    = l.Restock,
            }).ToList(),
        };

        db.Returns.Add(returnRow);
        // The return is saved before any stock movement, and its ReturnNo goes into each
        // movement's reference text.
        await db.SaveChangesAsync(ct);

        // Only items that came off the shelf go back on it.
        foreach (var line in ret.Lines.Where(l => l.Restock))
        {
            var change = new StockChange(
                line.ProductId,
                line.Qty,
                MovementKind.Return,
                "Returned by customer",
                $"Return {returnRow.ReturnNo}",
                ret.SaleId,
                ret.Cashier,
                ret.CounterId);
            // Any result other than Applied aborts the whole return, so there's never a saved
            // return with only part of its stock put back.
            if (await StockLedger.ApplyInTransactionAsync(db, change, true, ct) is not StockChangeResult.Applied)
                throw new ReturnRefusedException(
                    $"{line.Name} no longer exists, so it can't go back in stock");
        }

        return returnRow;
    }

    /// <summary>
    /// Records when a return's slip was printed. The update won't touch a slip that
    /// already has a time on it, so the first recorded time is never moved.
    /// </summary>
    public async Task MarkReturnPrintedAsync(long returnId, DateTime printedAtUtc, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);

        // SpecifyKind only relabels the value as UTC without shifting it, which Npgsql needs
        // before it will write a UTC timestamp.
        var at = DateTime.SpecifyKind(printedAtUtc, DateTimeKind.Utc);
        // An unknown id or an already stamped slip matches no row, and that ends quietly with no
        // error.
        await db.Returns
            .Where(r => r.Id == returnId && r.ReceiptPrintedAtUtc == null)
            .ExecuteUpdateAsync(u => u.SetProperty(r => r.ReceiptPrintedAtUtc, at), ct);
    }

    // Provider-neutral parameter; the type is inferred from the value, so an int[] binds
    // as an array parameter.
    private static void Add(DbCommand command, string name, object value)
    {
        // The parameter is created from the command itself, so it fits whichever provider made the
        // connection.
        var p = command.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        command.Parameters.Add(p);
    }
}
