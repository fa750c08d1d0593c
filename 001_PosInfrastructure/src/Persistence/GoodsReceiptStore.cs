/*
 * Keeps goods receipts in PostgreSQL, opening a fresh PosDbContext for every call so no state is
 * shared between calls. The read methods run untracked and feed screens: the list, one receipt
 * with its lines, remembered supplier items, expiry-tracked product ids, current costs, and
 * duplicate invoice checks. Saving a draft and posting both lock on the receipt's ClientKey first,
 * then copy the incoming receipt onto the stored row through TakeOverAsync. Posting then numbers
 * the receipt, adds stock, remembers supplier items, may update costs, closes a replacement
 * return, books the bill and optional payment, and audits, all in one transaction. Reversal locks
 * the receipt row, takes stock back out and reverses the bill, rolling back everything on the
 * first refusal.
 */
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using Pos.Core.Audit;
using Pos.Core.Inventory;
using Pos.Core.Suppliers;

namespace Pos.Infrastructure.Persistence;

public sealed class GoodsReceiptStore : IGoodsReceiptStore
{
    /// <summary>
    /// Only the options are kept; each method builds and disposes its own context from them.
    /// </summary>
    private readonly DbContextOptions<PosDbContext> options;
    /// <summary>
    /// Movement reasons written into the stock ledger when a receipt is posted or reversed.
    /// </summary>
    public const string Received = "Received from supplier";
    public const string ReversedReason = "Receipt reversed";

    public GoodsReceiptStore(DbContextOptions<PosDbContext> options) => this.options = options;

    /// <summary>
    /// Inner join with suppliers, so a receipt whose supplier row is missing is left out of the
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<ReceiptListItem>> ListAsync(CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        var raw = await (from r in db.GoodsReceipts.AsNoTracking()
                         join s in db.Suppliers on r.SupplierId equals s.Id
                         select new
                         {
                             // A draft has no posting time or poster, so it falls back to when and
                             // by whom it was created.
                             r.Id, r.ReceiptNo, r.Status, Name = s.Name, r.InvoiceNo,
                             At = r.PostedAtUtc ?? r.CreatedAtUtc,
                             Items = r.Lines.Count,
                             Pieces = r.Lines.Sum(l => (int?)l.StockQty) ?? 0,
                             r.Total,
                             By = r.PostedBy ?? r.CreatedBy,
                         }).ToListAsync(ct);
        // Sorting runs in memory after the query: newest first, and the higher Id goes first when
        // two times are equal.
        return raw.OrderByDescending(r => r.At).ThenByDescending(r => r.Id)
                  .Select(r => new ReceiptListItem(r.Id, r.ReceiptNo, r.Status, r.Name, r.InvoiceNo, r.At,
                                                   r.Items, r.Pieces, r.Total, r.By))
                  .ToList();
    }

    public async Task<ReceiptDetail?> GetAsync(long id, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        // The filtered Include returns the lines already ordered by LineNo.
        var receipt = await db.GoodsReceipts.AsNoTracking().Include(r => r.Lines.OrderBy(l => l.LineNo))
                              .FirstOrDefaultAsync(r => r.Id == id, ct);
        if (receipt is null) return null;
        // FirstAsync throws if the supplier row is gone, while a missing counter only leaves an
        // empty counter name.
        var supplier = await db.Suppliers.AsNoTracking().Where(s => s.Id == receipt.SupplierId).Select(s => s.Name).FirstAsync(ct);
        var counter = await db.Counters.AsNoTracking().Where(c => c.Id == receipt.CounterId).Select(c => c.Name).FirstOrDefaultAsync(ct);
        return new ReceiptDetail(receipt, supplier, counter ?? string.Empty);
    }

    public async Task<IReadOnlyList<SupplierProduct>> RememberedAsync(int supplierId, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        return await db.SupplierProducts.AsNoTracking().Where(p => p.SupplierId == supplierId).ToListAsync(ct);
    }

    /// <summary>
    /// Returns the subset of the given ids whose products track expiry; unknown ids are simply
    /// absent from the set.
    /// </summary>
    public async Task<IReadOnlySet<int>> TrackedAsync(IReadOnlyCollection<int> productIds, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        var rows = await db.Products.AsNoTracking()
                           .Where(p => productIds.Contains(p.Id) && p.TrackExpiry)
                           .Select(p => p.Id).ToListAsync(ct);
        return rows.ToHashSet();
    }

    /// <summary>
    /// Ids with no product row are absent from the dictionary, and a product with no cost maps to
    /// null.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, decimal?>> ProductCostsAsync(IReadOnlyCollection<int> productIds,
                                                                            CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        return await db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id))
                       .ToDictionaryAsync(p => p.Id, p => p.Cost, ct);
    }

    public async Task<(string Number, DateTime Received)?> FindInvoiceAsync(int supplierId, string invoiceNo, Guid exceptKey,
                                                                         CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        // Matching ignores case and the input's outer spaces: "  INV-7 " becomes "inv-7" and finds
        // a stored "Inv-7"; stored values are lowercased but not trimmed.
        var key = invoiceNo.Trim().ToLowerInvariant();
        // Only posted receipts of the same supplier count, and the receipt carrying exceptKey is
        // skipped so a receipt never matches itself; the latest posted match wins.
        var r = await db.GoodsReceipts.AsNoTracking()
                        .Where(r => r.SupplierId == supplierId
                                    && r.Status == ReceiptStatus.Posted
                                    && r.ClientKey != exceptKey
                                    && r.InvoiceNo != null
                                    && r.InvoiceNo.ToLower() == key)
                        .OrderByDescending(r => r.PostedAtUtc)
                        .Select(r => new { r.ReceiptNo, At = r.PostedAtUtc })
                        .FirstOrDefaultAsync(ct);
        // Posted receipts are read here as always having a posting time.
        return r is null ? null : (r.ReceiptNo, r.At!.Value);
    }

    public async Task<ReceiptOutcome> SaveDraftAsync(GoodsReceipt draft, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var existing = await LockByKeyAsync(db, draft.ClientKey, ct);
        // Once a receipt with this key has been posted or reversed it can no longer be overwritten
        // as a draft.
        if (existing is not null && existing.Status != ReceiptStatus.Draft)
            return new ReceiptOutcome.Refused($"This receipt was already saved as {existing.ReceiptNo}.");
        var receipt = await TakeOverAsync(db, existing, draft, ct);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return new ReceiptOutcome.Done(receipt);
    }

    public async Task<ReceiptOutcome> PostAsync(GoodsReceipt receipt, string supplierName,
                                                IReadOnlyCollection<int> updateCostFor, AuditEvent audit,
                                                PaymentMethod? paidNow, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var existing = await LockByKeyAsync(db, receipt.ClientKey, ct);
        // A receipt already posted or reversed under this key is returned as Done with its lines,
        // so repeating the same post doesn't book stock twice.
        if (existing is not null && existing.Status != ReceiptStatus.Draft)
        {
            await db.Entry(existing).Collection(r => r.Lines).LoadAsync(ct);
            return new ReceiptOutcome.Done(existing);
        }

        // Null means the supplier row is missing and false means inactive; both are refused.
        var supplierActive = await db.Suppliers.Where(s => s.Id == receipt.SupplierId).Select(s => (bool?)s.IsActive).FirstOrDefaultAsync(ct);
        if (supplierActive != true)
            return new ReceiptOutcome.Refused("This supplier is inactive. Make it active in Suppliers first.");

        // The update both locks the counter row and advances it, so concurrent posts on one
        // counter get distinct sequences; Seq is the value before the increment, e.g. 42 when
        // next_receipt_seq goes from 42 to 43.
        var taken = await db.Database.SqlQuery<Taken>(
            $"""
            update counters set next_receipt_seq = next_receipt_seq + 1 where id = {receipt.CounterId}
            returning number as "Number", next_receipt_seq - 1 as "Seq"
            """).ToListAsync(ct);
        // Refusals returned before CommitAsync leave the transaction uncommitted, so it rolls back
        // when disposed.
        if (taken.Count == 0)
            return new ReceiptOutcome.Refused("This counter isn't set up. Restart the app and try again.");

        var saved = await TakeOverAsync(db, existing, receipt, ct);
        saved.Status = ReceiptStatus.Posted;
        saved.ReceiptNo = GoodsReceiptRules.FormatNumber(taken[0].Number, taken[0].Seq);
        saved.PostedBy = receipt.PostedBy;
        saved.PostedAtUtc = receipt.PostedAtUtc;
        await db.SaveChangesAsync(ct);          // gets the ids the ledger's references point at

        // One note is shared by every stock movement of this receipt.
        var note = GoodsReceiptRules.MovementNote(saved.ReceiptNo, supplierName, saved.InvoiceNo);
        // Lines whose stock quantity is zero or less produce no movement.
        foreach (var line in saved.Lines.Where(l => l.StockQty > 0))
        {
            var change = new Pos.Core.Inventory.StockChange(line.ProductId, line.StockQty,
                    Pos.Core.Inventory.MovementKind.Purchase, Received, note,
                    SaleId: null, UserName: saved.PostedBy, CounterId: saved.CounterId,
                    GoodsReceiptId: saved.Id);
            // Any result other than Applied refuses the whole post, and the undisposed transaction
            // discards the earlier lines' stock.
            if (await StockLedger.ApplyInTransactionAsync(db, change, allowBelowZero: true, ct) is not StockChangeResult.Applied)
                return new ReceiptOutcome.Refused($"{line.NameSnapshot} no longer exists. Remove it and save again.");
        }

        var now = saved.PostedAtUtc!.Value;
        // Only the last line of each product is remembered, so one upsert and at most one cost
        // update run per product.
        foreach (var line in saved.Lines.GroupBy(l => l.ProductId).Select(g => g.Last()))
        {
            // The upsert keeps the stored supplier item code when the new one is null, and always
            // overwrites pack size, last cost and last received time.
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"""
                insert into supplier_products (supplier_id, product_id, supplier_item_code, pack_size, last_cost, last_received_at)
                values ({saved.SupplierId}, {line.ProductId}, {line.SupplierItemCode}, {line.PackSize}, {line.Cost}, {now})
                on conflict (supplier_id, product_id) do update set
                    supplier_item_code = coalesce(excluded.supplier_item_code, supplier_products.supplier_item_code),
                    pack_size = excluded.pack_size, last_cost = excluded.last_cost, last_received_at = excluded.last_received_at
                """, ct);
            // Costs change only for the products the caller listed, using the per-piece value from
            // GoodsReceiptRules.CostPerPiece, and edit_version is incremented with them.
            if (updateCostFor.Contains(line.ProductId))
            {
                var perPiece = GoodsReceiptRules.CostPerPiece(line.Cost, line.PackSize);
                await db.Database.ExecuteSqlInterpolatedAsync(
                    $"update products set cost = {perPiece}, edit_version = edit_version + 1 where id = {line.ProductId}", ct);
            }
        }

        // A replacement: the return leaves "awaiting" only when the replacement is actually received
        // here, so a saved draft that's never posted doesn't hide the return.
        if (saved.ReplacesReturnId is { } returnId
            && await db.Database.ExecuteSqlInterpolatedAsync(
                $"""
                update supplier_returns set status = 'closed'
                where id = {returnId} and supplier_id = {saved.SupplierId} and decision = 'replacement' and status in ('held', 'handedover')
                """, ct) == 0)
        {
            // Stock, supplier items and costs written above are all undone here, so a failed
            // return closing leaves nothing behind.
            await tx.RollbackAsync(ct);
            return new ReceiptOutcome.Refused("That return isn't waiting for a replacement from this supplier any more. Nothing was saved.");
        }

        // A zero total books no dues at all.
        if (saved.Total > 0)
        {
            var s = await db.Suppliers.FirstAsync(s => s.Id == saved.SupplierId, ct);
            // Without an invoice date, the bill is dated by the posting time converted to this
            // machine's local date.
            var at = saved.InvoiceDate ?? DateOnly.FromDateTime(DateTime.SpecifyKind(saved.PostedAtUtc!.Value, DateTimeKind.Utc).ToLocalTime());
            // The due date comes from SupplierLedgerRules.DueDate using the bill date and the
            // supplier row loaded above.
            db.SupplierLedger.Add(new SupplierLedgerEntry
            {
                ClientKey = Guid.NewGuid(), SupplierId = saved.SupplierId, Kind = LedgerKind.Bill,
                Amount = saved.Total, EntryDate = at, DueDate = SupplierLedgerRules.DueDate(at, s),
                GoodsReceiptId = saved.Id, CreatedBy = saved.PostedBy, CounterId = saved.CounterId, CreatedAtUtc = now,
            });
            // Paying on delivery adds a payment of the negated total, e.g. a 1500 bill and a -1500
            // payment that cancel out.
            if (paidNow is { } by)
                db.SupplierLedger.Add(new SupplierLedgerEntry
                {
                    ClientKey = Guid.NewGuid(), SupplierId = saved.SupplierId, Kind = LedgerKind.Payment,
                    Amount = -saved.Total, EntryDate = at, Method = by, Reference = saved.ReceiptNo, Note = "Paid on delivery",
                    CreatedBy = saved.PostedBy, CounterId = saved.CounterId, CreatedAtUtc = now,
                });
        }

        // The id is only known after the first SaveChangesAsync, which is why the audit is added
        // last.
        audit.EntityId = saved.Id.ToString(CultureInfo.InvariantCulture);
        db.AuditEvents.Add(audit);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return new ReceiptOutcome.Done(saved);
    }

    public async Task<bool> DeleteDraftAsync(long id, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        // Deletes in the database without loading anything; returns false when the id is missing
        // or the receipt is no longer a draft.
        return await db.GoodsReceipts.Where(r => r.Id == id && r.Status == ReceiptStatus.Draft).ExecuteDeleteAsync(ct) > 0;
    }

    public async Task<ReceiptOutcome> ReverseAsync(long id, string reason, string user, int counterId,
                                                   DateTime nowUtc, AuditEvent audit,
                                                   CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // FOR UPDATE makes concurrent reversals of one receipt wait, so the second one sees
        // Reversed and is refused.
        var receipt = (await db.GoodsReceipts.FromSqlInterpolated($"select * from goods_receipts where id = {id} for update").ToListAsync(ct))
                      .FirstOrDefault();
        if (receipt is null) return new ReceiptOutcome.Refused("This receipt no longer exists.");
        if (receipt.Status != ReceiptStatus.Posted)
            return new ReceiptOutcome.Refused(receipt.Status == ReceiptStatus.Reversed
                ? $"{receipt.ReceiptNo} was already reversed."
                : "A draft isn't in stock yet: delete it instead.");
        await db.Entry(receipt).Collection(r => r.Lines).LoadAsync(ct);

        // The movement note is cut to 250 characters; the bill reversal below uses the full
        // reason.
        var note = $"{receipt.ReceiptNo} reversed: {reason}";
        if (note.Length > 250) note = note[..250];
        // The same lines that added stock are taken out again in line order, as negative
        // quantities of the Purchase kind, which ck_stock_movements_receipt_link requires of a
        // movement that names its receipt.
        foreach (var line in receipt.Lines.Where(l => l.StockQty > 0).OrderBy(l => l.LineNo))
        {
            var change = new Pos.Core.Inventory.StockChange(line.ProductId, -line.StockQty, Pos.Core.Inventory.MovementKind.Purchase,
                    ReversedReason, note,
                    SaleId: null, UserName: user, CounterId: counterId,
                    GoodsReceiptId: receipt.Id);
            // With allowBelowZero false the ledger can refuse a removal; results not matched below count
            // as applied.
            switch (await StockLedger.ApplyInTransactionAsync(db, change, allowBelowZero: false, ct))
            {
                case Pos.Core.Inventory.StockChangeResult.WouldGoBelowZero w:
                    // Rolling back undoes the removals already made for earlier lines, so a
                    // reversal is all or nothing.
                    await tx.RollbackAsync(ct);
                    return new ReceiptOutcome.Refused(
                        $"Only {Pos.Core.Catalog.ProductRules.FormatAmount(w.StockNow)} of {line.NameSnapshot} is left in stock, so the " +
                        $"{line.StockQty:N0} received can't all be taken back out (some were sold). Nothing was reversed. " +
                        $"Use Stock out in Inventory for what is left.");
                case Pos.Core.Inventory.StockChangeResult.ProductMissing:
                    await tx.RollbackAsync(ct);
                    return new ReceiptOutcome.Refused($"{line.NameSnapshot} no longer exists. Nothing was reversed.");
            }
        }

        // reverse the dues this receipt created
        var bill = await db.SupplierLedger.FirstOrDefaultAsync(e => e.GoodsReceiptId == receipt.Id && e.Kind == LedgerKind.Bill, ct);
        // A receipt with a zero total never had a bill, so there is nothing to reverse.
        if (bill is not null)
        {
            // The reversal is dated by the given UTC time converted to this machine's local date.
            var today = DateOnly.FromDateTime(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc).ToLocalTime());
            db.SupplierLedger.Add(SupplierLedgerStore.Reverse(bill, $"{receipt.ReceiptNo} reversed: {reason}", user, counterId, today));
        }

        receipt.Status = ReceiptStatus.Reversed;
        receipt.ReversedBy = user;
        receipt.ReversedAtUtc = nowUtc;
        receipt.ReverseReason = reason;
        audit.EntityId = receipt.Id.ToString(CultureInfo.InvariantCulture);
        db.AuditEvents.Add(audit);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return new ReceiptOutcome.Done(receipt);
    }

    /// <summary>
    /// Must run inside a transaction: the advisory lock is held until commit or rollback and
    /// serializes saves of the same key even before any row exists, which FOR UPDATE alone can't
    /// lock.
    /// </summary>
    private static async Task<GoodsReceipt?> LockByKeyAsync(PosDbContext db, Guid key, CancellationToken ct)
    {
        await db.Database.ExecuteSqlInterpolatedAsync($"select pg_advisory_xact_lock(hashtextextended({key.ToString()}, 0))", ct);
        return (await db.GoodsReceipts.FromSqlInterpolated($"select * from goods_receipts where client_key = {key} for update")
                       .ToListAsync(ct)).FirstOrDefault();
    }

    /// <summary>
    /// Copies the incoming lines into new entities, then either adds a new receipt or overwrites
    /// the locked existing one. Status, ReceiptNo and the created fields of an existing receipt are
    /// left as they were.
    /// </summary>
    private static async Task<GoodsReceipt> TakeOverAsync(PosDbContext db, GoodsReceipt? existing, GoodsReceipt from,
                                                          CancellationToken ct)
    {
        var lines = from.Lines.Select(l => new GoodsReceiptLine
        {
            LineNo = l.LineNo, ProductId = l.ProductId, NameSnapshot = l.NameSnapshot, SupplierItemCode = l.SupplierItemCode,
            Qty = l.Qty, PackSize = l.PackSize, Cost = l.Cost, Bonus = l.Bonus, Rejected = l.Rejected, Amount = l.Amount,
            StockQty = l.StockQty, ExpiryDate = l.ExpiryDate, BatchNo = l.BatchNo,
        }).ToList();
        if (existing is null)
        {
            var created = new GoodsReceipt
            {
                ClientKey = from.ClientKey, SupplierId = from.SupplierId, ReplacesReturnId = from.ReplacesReturnId,
                InvoiceNo = from.InvoiceNo, InvoiceDate = from.InvoiceDate, Notes = from.Notes, Total = from.Total,
                CounterId = from.CounterId, CreatedBy = from.CreatedBy, CreatedAtUtc = from.CreatedAtUtc, Lines = lines,
            };
            db.GoodsReceipts.Add(created);
            return created;
        }
        // Old lines are deleted straight in the database, outside the change tracker, before the
        // replacements are added.
        await db.GoodsReceiptLines.Where(l => l.ReceiptId == existing.Id).ExecuteDeleteAsync(ct);
        existing.SupplierId = from.SupplierId;
        existing.ReplacesReturnId = from.ReplacesReturnId;
        existing.InvoiceNo = from.InvoiceNo;
        existing.InvoiceDate = from.InvoiceDate;
        existing.Notes = from.Notes;
        existing.Total = from.Total;
        existing.CounterId = from.CounterId;
        foreach (var line in lines)
        {
            line.ReceiptId = existing.Id;
            db.GoodsReceiptLines.Add(line);
        }
        existing.Lines = lines;
        return existing;
    }

    /// <summary>
    /// Row shape of the counter query; the property names match its quoted column aliases.
    /// </summary>
    private sealed record Taken(int Number, long Seq);
}
