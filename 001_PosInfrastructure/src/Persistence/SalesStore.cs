/*
 * Persists till sales in PostgreSQL, opening a short-lived PosDbContext for every call from the
 * stored options. Completing a sale runs as one transaction. It locks product rows, claims the
 * counter's bill sequence with an atomic update and saves the header, lines and payments to obtain
 * an id. It then moves stock for each line and books any exchange against that id before
 * committing. The read methods filter on half-open UTC windows, where DateTime.MinValue and
 * MaxValue mean no bound, and combine sales with their return and payment rows.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using Pos.Core.Inventory;
using Pos.Core.Sales;
using Pos.Core.Suppliers;

namespace Pos.Infrastructure.Persistence;

/// <summary>
/// Keeps no context between calls; every method opens and disposes its own, so the instance holds
/// nothing but the options.
/// </summary>
public sealed class SalesStore : ISalesStore
{
    private readonly DbContextOptions<PosDbContext> _options;

    public SalesStore(DbContextOptions<PosDbContext> options) => _options = options;

    /// <summary>
    /// Reads the sequence without claiming it, so a concurrent CompleteAsync on the same counter
    /// can take this number first; only CompleteAsync advances it.
    /// </summary>
    public async Task<string> PeekNextBillNoAsync(int counterId, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        var counter = await db.Counters.AsNoTracking()
            .Where(x => x.Id == counterId)
            .Select(x => new { x.Number, x.NextBillSeq })
            .FirstOrDefaultAsync(ct)
               ?? throw new InvalidOperationException($"Counter {counterId} isn't set up in the store database.");
        return BillNumbers.Format(counter.Number, counter.NextBillSeq);
    }

    public async Task<Sale> CompleteAsync(NewSale sale, CancellationToken ct = default)
    {
        // Rejected before any connection is opened.
        if (sale.Lines.Count == 0) throw new ArgumentException("A sale needs at least one line.", nameof(sale));

        await using var db = new PosDbContext(_options);
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // The raw connection and transaction are handed to the SQL below and to the ReturnsStore
        // helpers, so all of it commits or rolls back with EF's SaveChanges. Exchange lines are
        // locked only when they restock.
        var conn = db.Database.GetDbConnection();
        var dbTx = tx.GetDbTransaction();

        // Lock every touched product row first — concurrent sales from other tills wait
        // here instead of racing the stock delta.
        await ReturnsStore.LockProductsAsync(
            conn, dbTx,
            sale.Lines.Select(l => l.ProductId).Concat(
                sale.Exchange?.Lines.Where(l => l.Restock).Select(l => l.ProductId) ?? []),
            ct);

        int counterNumber;
        long sequence;
        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = dbTx;
            // Claims and reads the sequence in one statement, and the row lock serialises tills
            // sharing a counter. RETURNING yields post-update values, so subtracting one gives the
            // claimed number: a stored 42 becomes 43 and this bill uses 42, matching what the peek
            // showed.
            cmd.CommandText = "update counters set next_bill_seq = next_bill_seq + 1 where id = @id returning number, next_bill_seq - 1";
            Add(cmd, "id", sale.CounterId);
            await using (var reader = await cmd.ExecuteReaderAsync(ct))
            {
                // No row means the counter id is unknown. The transaction is never committed, so
                // disposing it rolls back the product locks.
                if (!await reader.ReadAsync(ct))
                    throw new InvalidOperationException($"Counter {sale.CounterId} isn't set up in the store database.");
                counterNumber = reader.GetInt32(0);
                sequence = reader.GetInt64(1);
            }
        }
        // The increment is discarded with the uncommitted transaction, so every later sale on this
        // counter also fails here.
        if (sequence > BillNumbers.MaxSequence)
            throw new InvalidOperationException("This counter has used all its bill numbers.");

        var header = new Sale
        {
            BillNo = BillNumbers.Format(counterNumber, sequence),
            CounterId = sale.CounterId,
            Cashier = sale.Cashier,
            Subtotal = sale.Subtotal,
            Discount = sale.Discount,
            Total = sale.Total,
            CashReceived = sale.CashReceived,
            Change = sale.Change,
            ReturnCredit = sale.ReturnCredit,
            OtherPaid = sale.OtherPaid,
            Payments = sale.PaymentRows().ToList()
        };
        header.Lines = sale.Lines.Select(l => new SaleLine
        {
            ProductId = l.ProductId,
            NameSnapshot = l.Name,
            UnitPrice = l.UnitPrice,
            Qty = l.Qty,
            Amount = l.Amount,
            PackText = l.PackText,
            PackRows = l.PackRows
        }).ToList();
        db.Sales.Add(header);
        // Saved before the stock loop so header.Id is populated for StockChange.SaleId and for the
        // exchange.
        await db.SaveChangesAsync(ct);

        foreach (var line in sale.Lines)
        {
            var change = new StockChange(
                ProductId: line.ProductId, Delta: -line.Qty,
                Kind: MovementKind.Sale, Reason: null, Note: null, SaleId: header.Id,
                UserName: sale.Cashier, CounterId: sale.CounterId);
            // Any result other than Applied throws before the commit. The whole sale is then
            // undone, including the claimed bill number.
            if (await StockLedger.ApplyInTransactionAsync(db, change, true, ct) is not StockChangeResult.Applied)
                throw new InvalidOperationException($"Product {line.ProductId} ({line.Name}) no longer exists.");
        }

        // The exchange is booked against the new sale id inside the same transaction.
        if (sale.Exchange is { } ex)
            await ReturnsStore.SaveInTransactionAsync(db, conn, dbTx, ex, header.Id, ct);

        await tx.CommitAsync(ct);
        return header;
    }

    /// <summary>
    /// Builds parameters through the provider-neutral DbCommand API. The value is stored as given,
    /// with no null-to-DBNull conversion.
    /// </summary>
    private static void Add(System.Data.Common.DbCommand command, string name, object value)
    {
        var p = command.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        command.Parameters.Add(p);
    }

    public async Task<IReadOnlyList<SaleSummary>> ListAsync(
        DateTime fromUtc, DateTime toUtc, string? billTerm, int limit, CancellationToken ct = default,
        string? returnTerm = null)
    {
        await using var db = new PosDbContext(_options);
        var q = db.Sales.AsNoTracking().AsQueryable();
        // SpecifyKind relabels the value as UTC without converting it, so callers must pass times
        // that are already UTC. The upper bound is exclusive.
        if (fromUtc > DateTime.MinValue) { var from = DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc); q = q.Where(s => s.CreatedAtUtc >= from); }
        if (toUtc < DateTime.MaxValue) { var to = DateTime.SpecifyKind(toUtc, DateTimeKind.Utc); q = q.Where(s => s.CreatedAtUtc < to); }
        // Contains becomes a substring match on the bill number.
        if (!string.IsNullOrEmpty(billTerm)) q = q.Where(s => s.BillNo.Contains(billTerm));
        if (!string.IsNullOrEmpty(returnTerm))
            q = q.Where(s => db.Returns.Any(r => r.SaleId == s.Id && r.ReturnNo.Contains(returnTerm)));

        // The inner join drops sales whose counter row is missing. Lines with a PackText count as
        // 1 each, and the rest count by Qty, so a 2.5 loose line plus one pack line gives 3.5.
        // Refunds sum to 0 when the sale has no returns. Take applies after the newest-first
        // ordering.
        var page = await q.Join(db.Counters, s => s.CounterId, c => c.Id, (s, c) => new { s, c })
            .OrderByDescending(x => x.s.CreatedAtUtc).ThenByDescending(x => x.s.Id)
            .Select(x => new
            {
                Summary = new SaleSummary(
                    x.s.Id, x.s.BillNo, x.s.CreatedAtUtc,
                    x.s.Lines.Sum(l => l.PackText == null ? l.Qty : 1m),
                    x.s.Total, x.s.Cashier, x.c.Name,
                    db.Returns.Where(r => r.SaleId == x.s.Id).Sum(r => (decimal?)r.RefundTotal) ?? 0m,
                    "Cash"),
                x.s.ReturnCredit,
                x.s.CashReceived
            })
            .Take(limit)
            .ToListAsync(ct);

        // Only ids on this page are looked at; the methods fold against the page header in memory.
        var ids = page.Select(r => r.Summary.Id).ToList();
        // Ordered by LineNo so each sale's method list follows tender order. A sale with no
        // payment rows gets an empty sequence from the lookup.
        var methods = (await db.SalePayments.AsNoTracking()
            .Where(p => ids.Contains(p.SaleId))
            .OrderBy(p => p.LineNo)
            .Select(p => new { p.SaleId, p.Method })
            .ToListAsync(ct))
            .ToLookup(p => p.SaleId, p => p.Method);
        return page.Select(r => r.Summary with
            {
                PaymentMode = ReceiptText.PaymentMode(methods[r.Summary.Id].ToList(), r.ReturnCredit, r.CashReceived)
            })
            .ToList();
    }

    public async Task<IReadOnlyList<int>> TopSellersAsync(
        int counterId, DateTime sinceUtc, int take, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        var since = DateTime.SpecifyKind(sinceUtc, DateTimeKind.Utc);
        // Ranks products by summed Qty, counting pack lines by Qty, unlike ListAsync. Ties go to
        // the lower product id. There is only a lower time bound.
        return await db.SaleLines.AsNoTracking()
            .Join(db.Sales, l => l.SaleId, s => s.Id, (l, s) => new { l, s })
            .Where(x => x.s.CounterId == counterId && x.s.CreatedAtUtc >= since)
            .GroupBy(x => x.l.ProductId, x => x.l)
            .OrderByDescending(g => g.Sum(x => x.Qty)).ThenBy(g => g.Key)
            .Select(g => g.Key)
            .Take(take)
            .ToListAsync(ct);
    }

    public async Task<SalesTotals> TotalsAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        var sales = db.Sales.AsNoTracking().AsQueryable();
        var returns = db.Returns.AsNoTracking().AsQueryable();
        if (fromUtc > DateTime.MinValue) { var from = DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc); sales = sales.Where(s => s.CreatedAtUtc >= from); returns = returns.Where(r => r.CreatedAtUtc >= from); }
        if (toUtc < DateTime.MaxValue) { var to = DateTime.SpecifyKind(toUtc, DateTimeKind.Utc); sales = sales.Where(s => s.CreatedAtUtc < to); returns = returns.Where(r => r.CreatedAtUtc < to); }

        // Each aggregate runs as its own query, so the figures are not one consistent snapshot.
        // Nullable sums turn an empty window into 0.
        var bills = await sales.CountAsync(ct);
        var sold = await sales.SumAsync(s => (decimal?)s.Total, ct) ?? 0m;
        var refunded = await returns.SumAsync(r => (decimal?)r.RefundTotal, ct) ?? 0m;

        // Joining to the filtered sales limits payments to sales inside the window, dated by the
        // sale rather than the payment.
        var byMethod = await db.SalePayments.AsNoTracking()
            .Join(sales, p => p.SaleId, s => s.Id, (p, s) => new { p })
            .GroupBy(x => x.p.Method, x => x.p)
            .Select(g => new { Method = g.Key, Amount = g.Sum(x => x.Amount) })
            .ToListAsync(ct);
        var methods = byMethod.ToDictionary(x => x.Method, x => x.Amount);
        // Pre-upgrade bills carry no payment rows, only the legacy scalars; they fold into Cash.
        var unsplit = await sales.Where(s => !db.SalePayments.Any(p => p.SaleId == s.Id))
            .SumAsync(s => (decimal?)(s.Total - s.ReturnCredit), ct) ?? 0m;
        // Example: an unsplit bill with Total 50 and ReturnCredit 10 adds 40 to Cash. A
        // non-positive sum leaves the dictionary unchanged.
        if (unsplit > 0) methods[PaymentMethod.Cash] = methods.GetValueOrDefault(PaymentMethod.Cash) + unsplit;

        // Sums refunds only from returns that have no ExchangeSaleId.
        var creditOpened = await returns.Where(r => r.ExchangeSaleId == null).SumAsync(r => (decimal?)r.RefundTotal, ct) ?? 0m;

        return new SalesTotals(bills, sold, refunded, methods, creditOpened);
    }

    public async Task<SaleDetail?> GetAsync(long saleId, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        // Filtered includes return lines by Id and payments by LineNo. A missing counter yields an
        // empty name.
        var sale = await db.Sales.AsNoTracking()
            .Include(s => s.Lines.OrderBy(l => l.Id))
            .Include(s => s.Payments.OrderBy(p => p.LineNo))
            .Include(s => s.Counter)
            .FirstOrDefaultAsync(s => s.Id == saleId, ct);
        return sale is null ? null : new SaleDetail(sale, sale.Counter?.Name ?? string.Empty);
    }

    public async Task MarkReceiptPrintedAsync(long saleId, DateTime printedAtUtc, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        var at = DateTime.SpecifyKind(printedAtUtc, DateTimeKind.Utc);
        // Writes only when no print time is set yet, so the first print time is kept. Reprints and
        // unknown ids update no rows and raise no error.
        await db.Sales.Where(s => s.Id == saleId && s.ReceiptPrintedAtUtc == null)
            .ExecuteUpdateAsync(u => u.SetProperty(s => s.ReceiptPrintedAtUtc, at), ct);
    }
}
