/*
 * Each public method opens its own PosDbContext, so nothing is shared between calls except the
 * database. Reads use no-tracking queries and shape rows for the pages. Saves of a new or draft
 * return go through LockByKeyAsync and TakeOverAsync, keyed on the caller's ClientKey. Every later
 * step on a saved return goes through StepAsync, which locks the row by id and runs a small lambda
 * that returns refusal text or null. Every write that succeeds ends in RecordAsync, whose
 * SaveChanges flushes the step's changes and the audit row before the commit.
 */
using Microsoft.EntityFrameworkCore;
using Pos.Core.Audit;
using Pos.Core.Catalog;
using Pos.Core.Inventory;
using Pos.Core.Suppliers;

namespace Pos.Infrastructure.Persistence;

/// <summary>
/// Goods sent back to a supplier, and the credit that comes with them.
/// <para>
/// Everything the back office does goes through a state check plus its effect
/// in one transaction, locking the return's row first. Two back offices on
/// different counters are two connections, so each check alone is a window
/// another save walks through: set the same return aside twice, or record the
/// hand-over and the cancellation that races it, and the sum is goods taken
/// off the shelf twice or a hand-over that says the supplier handled it when
/// it didn't. The lock orders the pair; the store returns the loser a wording
/// the page shows as it is. <c>client_key</c> is the same key while the change
/// is a draft: a retry finds the row's outcome rather than a second one.
/// </para></summary>
public sealed class SupplierReturnStore(DbContextOptions<PosDbContext> options) : ISupplierReturnStore
{
    /// <summary>
    /// Movement labels passed to StockChange: SaveAsync uses SetAside when stock leaves, and
    /// BackInStockAsync uses BackInStock when it comes back.
    /// </summary>
    public const string SetAside = "Set aside for supplier";
    public const string BackInStock = "Back in stock";

    public async Task<IReadOnlyList<ReturnListItem>> ListAsync(CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        // The join and the per-return counts run as one SQL query. Sorting happens in memory on
        // the projected At, which falls back to CreatedAtUtc for drafts that were never set aside.
        // The (int?) cast lets Sum yield null on a return with no lines, so Pieces becomes 0.
        // InTablets is true only when the return has at least one line and every line's product
        // has a ProductPacks row. Any() keeps an empty return from counting as true.
        var rows = await db.SupplierReturns.AsNoTracking()
            .Join(db.Suppliers, r => r.SupplierId, s => s.Id,
                (r, s) => new { r.Id, r.ReturnNo, r.Status, r.Decision,
                    r.Outcome, s.Name,
                    At = r.SetAsideAtUtc ?? r.CreatedAtUtc,
                    Items = r.Lines.Count,
                    Pieces = r.Lines.Sum(l => (int?)l.Qty) ?? 0,
                    InTablets = r.Lines.Any() && r.Lines.All(l =>
                        db.ProductPacks.Any(k => k.ProductId == l.ProductId)),
                    r.ClaimTotal, r.AgreedAmount,
                    By = r.SetAsideBy ?? r.CreatedBy })
            .ToListAsync(ct);
        return rows
            .OrderByDescending(r => r.At).ThenByDescending(r => r.Id)
            .Select(r => new ReturnListItem(r.Id, r.ReturnNo, r.Status, r.Decision,
                r.Outcome, r.Name, r.At, r.Items, r.Pieces, r.ClaimTotal,
                r.AgreedAmount, r.By, r.InTablets))
            .ToList();
    }

    public async Task<ReturnDetail?> GetAsync(long id, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        var r = await db.SupplierReturns.AsNoTracking()
            .Include(x => x.Lines.OrderBy(l => l.LineNo))
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (r is null) return null;

        // FirstAsync expects the supplier row to exist. A missing counter gives an empty name
        // instead of null.
        var supplier = await db.Suppliers.AsNoTracking().Where(s => s.Id == r.SupplierId)
            .Select(s => s.Name).FirstAsync(ct);
        var counter = await db.Counters.AsNoTracking().Where(c => c.Id == r.CounterId)
            .Select(c => c.Name).FirstOrDefaultAsync(ct);
        // Only an active receipt that names this return in ReplacesReturnId counts, so a receipt
        // that was later voided no longer shows against the return.
        var receipt = await db.GoodsReceipts.AsNoTracking()
            .Where(g => g.ReplacesReturnId == id && g.Status == ReceiptStatus.Posted)
            .Select(g => g.ReceiptNo).FirstOrDefaultAsync(ct);
        return new ReturnDetail(r, supplier, counter ?? string.Empty, receipt);
    }

    /// <summary>
    /// The active lines of one delivery, with what's already gone on returns and
    /// the cost each line was paid at, so the back office shows the same amount
    /// it will be asked for.
    /// </summary>
    public async Task<(int SupplierId, IReadOnlyList<ReturnableLine> Lines)?> ReturnableAsync(
        long receiptId, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        var receipt = await db.GoodsReceipts.AsNoTracking()
            .Include(g => g.Lines.OrderBy(l => l.LineNo))
            .FirstOrDefaultAsync(g => g.Id == receiptId && g.Status == ReceiptStatus.Posted, ct);
        if (receipt is null) return null;

        // Passing null leaves no return out of the count, because nothing is being replaced here.
        var returned = await ReturnedAsync(db,
            [.. receipt.Lines.Select(l => l.Id)], null, ct);
        // Remaining is the received stock quantity less what saved returns already took. For
        // example, StockQty 10 with 4 already returned gives 6. A line that has been fully
        // returned reaches 0 and is dropped.
        var lines = receipt.Lines.Select(l => new ReturnableLine(l.Id, l.ProductId,
                l.NameSnapshot, l.StockQty - returned.GetValueOrDefault(l.Id),
                GoodsReceiptRules.CostPerPiece(l.Cost, l.PackSize), l.BatchNo, l.ExpiryDate))
            .Where(l => l.Remaining > 0).ToList();
        return (receipt.SupplierId, lines);
    }

    /// <summary>
    /// What the supplier sold us each row for: the last cost PO'd for it, or a
    /// product's cost where that was never remembered. Zero where neither is
    /// known, which the caller shows as "enter the claim".
    /// </summary>
    public async Task<IReadOnlyDictionary<int, decimal>> LastCostsAsync(
        int supplierId, IReadOnlyCollection<int> productIds, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        // The supplier's remembered cost and the product's own cost are fetched up front, then
        // merged in memory.
        var remembered = await db.SupplierProducts.AsNoTracking()
            .Where(p => p.SupplierId == supplierId && productIds.Contains(p.ProductId))
            .ToListAsync(ct);
        var costs = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Cost, ct);

        // Distinct collapses repeated ids; ToDictionary would throw on duplicates. The remembered
        // supplier cost wins and is converted to a per-piece cost. Otherwise the product's
        // nullable cost is used, and 0 where that is null or the product is missing.
        return productIds.Distinct().ToDictionary(id => id, id =>
        {
            var last = remembered.FirstOrDefault(r => r.ProductId == id);
            return last is not null
                ? GoodsReceiptRules.CostPerPiece(last.LastCost, last.PackSize)
                : costs.GetValueOrDefault(id).GetValueOrDefault();
        });
    }

    /// <summary>Saving as you go: a draft holds nothing until it's set aside.</summary>
    public async Task<ReturnOutcome> SaveDraftAsync(SupplierReturn draft, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        // The advisory lock and the row lock both last until this transaction ends. If the method
        // returns early, disposing the uncommitted transaction releases them.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var existing = await LockByKeyAsync(db, draft.ClientKey, ct);
        // Once a return has left Draft, a draft save must not overwrite its lines or totals.
        if (existing is not null && existing.Status != SupplierReturnStatus.Draft)
            return new ReturnOutcome.Refused(
                $"This return was already set aside as {existing.ReturnNo}.");
        var ret = await TakeOverAsync(db, existing, draft, ct);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return new ReturnOutcome.Done(ret);
    }

    /// <summary>Sets goods aside and takes them off the books.</summary>
    public Task<ReturnOutcome> SetAsideAsync(SupplierReturn ret, string supplierName,
        AuditEvent audit, CancellationToken ct = default)
        => SaveAsync(ret, supplierName, audit, settle: false, ct);

    /// <summary>
    /// A supplier that collected the goods on delivery returns them settled:
    /// goods out of stock and the credit on the ledger in the same transaction,
    /// with the credit taken at the claim rather than at whatever the back
    /// office happened to leave in the agreed amount.
    /// </summary>
    public Task<ReturnOutcome> ReturnNowAsync(SupplierReturn ret, string supplierName,
        AuditEvent audit, CancellationToken ct = default)
        => SaveAsync(ret, supplierName, audit, settle: true, ct);

    /// <summary>
    /// Claws back a return the supplier settled on delivery: goods back on the
    /// shelf and the supplier's money back from them, again under a lock and
    /// only while both are still intact. A yearly total that quietly included a
    /// mistake is the change the controls exist to prevent.
    /// </summary>
    public Task<ReturnOutcome> ReverseReturnAsync(long id, string reason, string user,
        int counterId, DateTime nowUtc, AuditEvent audit, CancellationToken ct = default)
        => StepAsync(id, audit, async (db, r) =>
        {
            // Both a settled hand-over from ReturnNowAsync and a Credit decision from
            // DecideAsync leave this state. Because the reversal ends in Cancelled, a second
            // attempt fails here.
            if (r.Status != SupplierReturnStatus.Closed ||
                r.Decision != SupplierDecision.Credit)
                return "Only a saved return can be reversed, once.";

            // The goods go back with negative stock allowed. If a product is missing, StepAsync
            // rolls back the whole step, including the credit reversal below.
            var refused = await BackInStockAsync(db, r, user, counterId, "return reversed", ct);
            if (refused is not null) return refused;

            var credit = await db.SupplierLedger.FirstOrDefaultAsync(e =>
                e.SupplierReturnId == r.Id && e.Kind == LedgerKind.Credit, ct);
            // There is nothing to reverse when Credit was decided without an amount. A
            // credit that already has a reversing entry is not reversed again.
            if (credit is not null &&
                !await db.SupplierLedger.AnyAsync(e => e.ReversesEntryId == credit.Id, ct))
                db.SupplierLedger.Add(SupplierLedgerStore.Reverse(credit,
                    $"Return {r.ReturnNo} reversed: {reason}", user, counterId,
                    DateOnly.FromDateTime(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc).ToLocalTime())));

            r.Status = SupplierReturnStatus.Cancelled;
            r.CancelledBy = user;
            r.CancelledAtUtc = nowUtc;
            r.CancelReason = reason;
            return null;
        }, ct);

    private async Task<ReturnOutcome> SaveAsync(SupplierReturn ret, string supplierName,
        AuditEvent audit, bool settle, CancellationToken ct)
    {
        await using var db = new PosDbContext(options);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // A retry of a return that was already set aside gets back the earlier result as Done,
        // with its lines loaded. The retry writes nothing, and it takes neither a new number nor
        // stock a second time.
        var existing = await LockByKeyAsync(db, ret.ClientKey, ct);
        if (existing is not null && existing.Status != SupplierReturnStatus.Draft)
        {
            await db.Entry(existing).Collection(x => x.Lines).LoadAsync(ct);
            return new ReturnOutcome.Done(existing);
        }

        // A stopped supplier takes no new returns.
        if (!await db.Suppliers.AnyAsync(s => s.Id == ret.SupplierId && s.IsActive, ct))
            return new ReturnOutcome.Refused(
                "This supplier is inactive. Make it active in Suppliers first.");

        // The UPDATE takes the counter's next sequence and row-locks the counter until commit, so
        // two set-asides on one counter never share a number. RETURNING sees the incremented
        // value, so the subtraction gives back the number taken. For example, stored 7 becomes 8
        // and Seq is 7. No rows means the counter id doesn't exist.
        var taken = await db.Database.SqlQuery<Taken>(
            $"""
            update counters set next_supplier_return_seq = next_supplier_return_seq + 1
            where id = {ret.CounterId}
            returning number as "Number", next_supplier_return_seq - 1 as "Seq"
            """).ToListAsync(ct);
        if (taken.Count == 0)
            return new ReturnOutcome.Refused(
                "This counter isn't set up. Restart the app and try again.");

        var saved = await TakeOverAsync(db, existing, ret, ct);
        // The number is only assigned here. Drafts never consume a sequence value.
        saved.Status = SupplierReturnStatus.Held;
        saved.ReturnNo = SupplierReturnRules.FormatNumber(taken[0].Number, taken[0].Seq);
        saved.SetAsideBy = ret.SetAsideBy;
        saved.SetAsideAtUtc = ret.SetAsideAtUtc;

        // This flush gives a new return its Id. The Id is needed to leave this return's own lines
        // out of ReturnedAsync's count and to tag the stock movements. Its lines now sit in the
        // table with status Held.
        await db.SaveChangesAsync(ct);

        // Each delivery line can only go back as far as what other returns
        // have left of it.
        var wanted = saved.Lines.Where(l => l.ReceiptLineId is not null)
            .GroupBy(l => l.ReceiptLineId!.Value);
        foreach (var row in wanted)
        {
            // Locking the delivery line serialises two returns against the same delivery line, so
            // their quantity checks cannot both pass on the same leftover.
            var delivered = await db.GoodsReceiptLines.FromSqlInterpolated(
                    $"select * from goods_receipt_lines where id = {row.Key} for update")
                .ToListAsync(ct);
            var source = delivered.FirstOrDefault();
            var already = await ReturnedAsync(db, [row.Key], saved.Id, ct);
            var requested = row.Sum(l => l.Qty);

            // For example, 10 delivered, 6 on other returns and 5 wanted gives 11, which is over
            // 10, so the save is refused with 4 left. A delivery line that no longer exists is
            // refused with 0 left.
            if (source is null || already.GetValueOrDefault(row.Key) + requested > source.StockQty)
            {
                // Rolling back undoes the row flushed above and the counter's sequence increment,
                // so nothing from this attempt remains.
                await tx.RollbackAsync(ct);
                var left = Math.Max(0, (source?.StockQty ?? 0) - already.GetValueOrDefault(row.Key));
                return new ReturnOutcome.Refused(
                    $"Only {left:N0} of {row.First().NameSnapshot} from that delivery " +
                    "can still go back. Nothing was saved.");
            }
        }

        foreach (var line in saved.Lines)
        {
            var change = new StockChange(line.ProductId, -line.Qty, MovementKind.ToSupplier,
                SetAside, SupplierReturnRules.MovementNote(saved.ReturnNo, supplierName, line),
                SaleId: null, UserName: saved.SetAsideBy, CounterId: saved.CounterId, SupplierReturnId: saved.Id);
            // Setting aside must not drive stock negative. Only the two refusals below stop the
            // save; any other result lets the loop continue.
            switch (await StockLedger.ApplyInTransactionAsync(db, change, false, ct))
            {
                case StockChangeResult.WouldGoBelowZero noStock:
                    await tx.RollbackAsync(ct);
                    return new ReturnOutcome.Refused(
                        $"Only {ProductRules.FormatAmount(noStock.StockNow)} of {line.NameSnapshot} " +
                        "is in stock. Nothing was saved.");
                case StockChangeResult.ProductMissing:
                    await tx.RollbackAsync(ct);
                    return new ReturnOutcome.Refused(
                        $"{line.NameSnapshot} no longer exists. Remove it and try again.");
            }
        }

        if (settle)
        {
            // The settled timestamps fall back to now when the caller left SetAsideAtUtc empty.
            var settledAt = saved.SetAsideAtUtc ?? DateTime.UtcNow;
            saved.Status = SupplierReturnStatus.Closed;
            saved.HandedOverBy = saved.SetAsideBy;
            saved.HandedOverAtUtc = settledAt;
            // Closed with Credit is exactly the state ReverseReturnAsync accepts, so this
            // settlement can later be reversed.
            saved.Decision = SupplierDecision.Credit;
            // What was actually asked for, so the hand-over card and the ledger
            // agree without anyone typing it twice.
            saved.AgreedAmount = saved.ClaimTotal;
            saved.DecidedBy = saved.SetAsideBy;
            saved.DecidedAtUtc = settledAt;
            // A negative amount is credit owed by the supplier, matching the sign DecideAsync
            // uses.
            db.SupplierLedger.Add(new SupplierLedgerEntry
            {
                ClientKey = Guid.NewGuid(),
                SupplierId = saved.SupplierId,
                Kind = LedgerKind.Credit,
                Amount = -saved.ClaimTotal,
                EntryDate = DateOnly.FromDateTime(DateTime.SpecifyKind(settledAt,
                    DateTimeKind.Utc).ToLocalTime()),
                SupplierReturnId = saved.Id,
                CreatedBy = saved.SetAsideBy,
                CounterId = saved.CounterId,
                CreatedAtUtc = settledAt,
            });
        }

        // The audit row and the settle changes are flushed together, then committed along with the
        // stock movements.
        await RecordAsync(db, saved, audit, ct);
        await tx.CommitAsync(ct);
        return new ReturnOutcome.Done(saved);
    }

    /// <summary>
    /// Pieces on each delivery line already sent back, optionally leaving one
    /// return out of the count: that one is being replaced, and its own pieces
    /// can't also be what stops the change that replaces them.
    /// </summary>
    private static async Task<Dictionary<long, int>> ReturnedAsync(PosDbContext db,
        IReadOnlyCollection<long> lineIds, long? exceptReturnId, CancellationToken ct)
    {
        // Drafts took nothing and cancelled returns gave their goods back, so neither counts.
        // Lines without a delivery line are ignored. Lines with no saved returns are absent from
        // the result, and callers read them as 0 through GetValueOrDefault.
        return await db.SupplierReturnLines
            .Join(db.SupplierReturns, l => l.ReturnId, r => r.Id, (l, r) => new { l, r })
            .Where(x => x.l.ReceiptLineId != null && lineIds.Contains(x.l.ReceiptLineId.Value) &&
                        x.r.Status != SupplierReturnStatus.Draft &&
                        x.r.Status != SupplierReturnStatus.Cancelled &&
                        (exceptReturnId == null || x.r.Id != exceptReturnId))
            .GroupBy(x => x.l.ReceiptLineId!.Value)
            .Select(g => new { LineId = g.Key, Qty = g.Sum(x => x.l.Qty) })
            .ToDictionaryAsync(x => x.LineId, x => x.Qty, ct);
    }

    public async Task<bool> DeleteDraftAsync(long id, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        // The status condition is part of the single DELETE, so a draft that was set aside in the
        // meantime is left alone. The method returns false when no row matched.
        return await db.SupplierReturns.Where(r => r.Id == id && r.Status == SupplierReturnStatus.Draft)
            .ExecuteDeleteAsync(ct) > 0;
    }

    /// <summary>
    /// A supplier collected the goods: hand-over number, who, when. The
    /// decision step for a return nobody has collected would say a cash
    /// refund was on its way for goods still sitting in the back office.
    /// </summary>
    public Task<ReturnOutcome> HandOverAsync(long id, string collectedBy, string? supplierRef,
        string user, DateTime nowUtc, AuditEvent audit, CancellationToken ct = default)
        => StepAsync(id, audit, async (_, r) =>
        {
            // Only a set-aside return can be handed over. Refuse words the refusal from the actual
            // status.
            if (r.Status != SupplierReturnStatus.Held) return Refuse(r, "handed over");
            r.Status = SupplierReturnStatus.HandedOver;
            r.CollectedBy = collectedBy;
            r.SupplierRef = supplierRef;
            r.HandedOverBy = user;
            r.HandedOverAtUtc = nowUtc;
            await Task.CompletedTask;
            return null;
        }, ct);

    public Task<ReturnOutcome> DecideAsync(long id, SupplierDecision decision, decimal? amount,
        string? note, string user, DateTime nowUtc, AuditEvent audit,
        CancellationToken ct = default) =>
        StepAsync(id, audit, async (db, r) =>
        {
            // A decision needs the goods handed over and no earlier decision. A set-aside return
            // gets a message pointing to the missing hand-over.
            if (r.Status != SupplierReturnStatus.HandedOver || r.Decision != SupplierDecision.Pending)
                return r.Status == SupplierReturnStatus.Held
                    ? "Record the hand-over first: the supplier decides once they have the goods."
                    : Refuse(r, "decided");

            r.Decision = decision;
            r.AgreedAmount = amount;
            r.DecisionNote = note;
            r.DecidedBy = user;
            r.DecidedAtUtc = nowUtc;
            // Replacing goods keeps the return open: the replacement arrives as
            // a delivery and the outcome is recorded when it does.
            if (decision != SupplierDecision.Replacement)
                r.Status = SupplierReturnStatus.Closed;

            // When the decision is Credit but no amount was given, no ledger entry is
            // written, and ReverseReturnAsync later finds no credit to undo.
            if (decision == SupplierDecision.Credit && amount is { } cash)
                // Signed negative: the supplier owes us.
                db.SupplierLedger.Add(new SupplierLedgerEntry
                {
                    ClientKey = Guid.NewGuid(),
                    SupplierId = r.SupplierId,
                    Kind = LedgerKind.Credit,
                    Amount = -cash,
                    EntryDate = DateOnly.FromDateTime(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc).ToLocalTime()),
                    SupplierReturnId = r.Id,
                    Note = note,
                    CreatedBy = user,
                    CounterId = r.CounterId,
                    CreatedAtUtc = nowUtc,
                });

            await Task.CompletedTask;
            return null;
        }, ct);

    /// <summary>
    /// The supplier turned the goods down. Put back on sale, they return to
    /// stock unless they've expired; without an outcome only the note is kept.
    /// </summary>
    public Task<ReturnOutcome> RejectAsync(long id, RejectedOutcome? outcome, string? note,
        string user, int counterId, DateTime nowUtc, DateOnly today, AuditEvent audit,
        CancellationToken ct = default) =>
        StepAsync(id, audit, async (db, r) =>
        {
            // Rejection is allowed before or after hand-over, but only once no decision has been
            // made.
            if (r.Status is not (SupplierReturnStatus.Held or SupplierReturnStatus.HandedOver)
                || r.Decision != SupplierDecision.Pending)
                return Refuse(r, "decided");

            r.DecisionNote = note;
            // With no outcome, only the note changes. Status and decision stay as they were, and
            // the audit row is still written and committed.
            if (outcome is null) return null;
            if (outcome == RejectedOutcome.BackOnSale)
            {
                // Expired goods are checked before any stock moves, so an expired return is
                // refused untouched.
                if (SupplierReturnRules.HasExpired(r, today))
                    return "Expired goods can't go back on sale. Write them off instead.";
                var refused = await BackInStockAsync(db, r, user, counterId,
                    "back on sale after the supplier rejected it", ct);
                if (refused is not null) return refused;
            }

            // Outcomes other than BackOnSale make no stock change here; they only settle the
            // return.
            r.Decision = SupplierDecision.Rejected;
            r.Outcome = outcome;
            r.DecidedBy = user;
            r.DecidedAtUtc = nowUtc;
            r.Status = SupplierReturnStatus.Closed;
            return null;
        }, ct);

    /// <summary>Cancels a return still in the back office: the goods go back in stock.</summary>
    public Task<ReturnOutcome> CancelAsync(long id, string reason, string user, int counterId,
        DateTime nowUtc, AuditEvent audit, CancellationToken ct = default)
        => StepAsync(id, audit, async (db, r) =>
        {
            // Only a return still set aside with no decision can be cancelled. After hand-over,
            // Refuse points to recording the decision instead.
            if (r.Status != SupplierReturnStatus.Held || r.Decision != SupplierDecision.Pending)
                // Cancelling off a draft is meaningless: no goods ever moved.
                return r.Status == SupplierReturnStatus.Draft
                    ? "A draft took nothing out of stock: delete it instead."
                    : Refuse(r, "cancelled");

            // The goods come back with negative stock allowed, because stock sold since the
            // set-aside shouldn't block the cancellation.
            var refused = await BackInStockAsync(db, r, user, counterId, "return cancelled", ct);
            if (refused is not null) return refused;

            r.Status = SupplierReturnStatus.Cancelled;
            r.CancelledBy = user;
            r.CancelledAtUtc = nowUtc;
            r.CancelReason = reason;
            return null;
        }, ct);

    /// <summary>
    /// One back-office step: lock the row, check and write together, then the
    /// record. The check can't be left to the page either, because nothing else
    /// serialises this one; the other back office's click lands after the lock.
    /// </summary>
    private async Task<ReturnOutcome> StepAsync(long id, AuditEvent audit,
        Func<PosDbContext, SupplierReturn, Task<string?>> step, CancellationToken ct)
    {
        await using var db = new PosDbContext(options);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // FOR UPDATE makes a second step on the same id wait here until the first commits. The
        // waiting step then reads the status the first one left.
        var ret = (await db.SupplierReturns.FromSqlInterpolated(
            $"select * from supplier_returns where id = {id} for update").ToListAsync(ct)).FirstOrDefault();
        if (ret is null) return new ReturnOutcome.Refused("This return no longer exists.");
        // The lines are loaded after the lock so BackInStockAsync sees the saved lines.
        await db.Entry(ret).Collection(x => x.Lines).LoadAsync(ct);

        var refused = await step(db, ret);
        if (refused is not null)
        {
            // Rolling back also discards stock movements and ledger entries the step had already
            // applied before it refused.
            await tx.RollbackAsync(ct);
            return new ReturnOutcome.Refused(refused);
        }

        await RecordAsync(db, ret, audit, ct);
        await tx.CommitAsync(ct);
        return new ReturnOutcome.Done(ret);
    }

    /// <summary>
    /// Puts the goods straight back in stock, negative counts allowed; any line
    /// the stock ledger doesn't take refuses the whole step.
    /// </summary>
    private static async Task<string?> BackInStockAsync(PosDbContext db, SupplierReturn r,
        string user, int counterId, string why, CancellationToken ct)
    {
        // Any result other than Applied, including a missing product, stops the loop and returns
        // refusal text. StepAsync then rolls back the lines already moved.
        foreach (var line in r.Lines.OrderBy(l => l.LineNo))
        {
            var change = new StockChange(line.ProductId, line.Qty, MovementKind.ToSupplier,
                BackInStock, $"{r.ReturnNo}: {why}", SaleId: null, UserName: user, CounterId: counterId,
                SupplierReturnId: r.Id);
            if (await StockLedger.ApplyInTransactionAsync(db, change, allowBelowZero: true, ct)
                is not StockChangeResult.Applied)
                return $"{line.NameSnapshot} no longer exists. Nothing changed.";
        }
        return null;
    }

    /// <summary>
    /// Cancelled and Closed get fixed wording whatever the step. HandedOver has special wording
    /// for the hand-over and cancel steps. Every other case falls to the generic text, for example
    /// "was already decided".
    /// </summary>
    private static string Refuse(SupplierReturn r, string step) => r.Status switch
    {
        SupplierReturnStatus.Draft => "Set the return aside first.",
        SupplierReturnStatus.Cancelled => $"{r.ReturnNo} was cancelled.",
        SupplierReturnStatus.Closed => $"{r.ReturnNo} is already settled.",
        SupplierReturnStatus.HandedOver when step == "handed over" =>
            $"{r.ReturnNo} was already handed over.",
        SupplierReturnStatus.HandedOver when step == "cancelled" =>
            $"{r.ReturnNo} is with the supplier, so it can't be cancelled. Record their decision instead.",
        _ => $"{r.ReturnNo} was already {step}.",
    };

    private static async Task RecordAsync(PosDbContext db, SupplierReturn r,
        AuditEvent audit, CancellationToken ct)
    {
        // The invariant culture keeps the id text free of locale-specific formatting.
        audit.EntityId = r.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        db.AuditEvents.Add(audit);
        // This one save flushes both the audit row and every change the step tracked on the
        // context.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Serialises every save for one <c>client_key</c>. FOR UPDATE can only
    /// block on a row that exists, so an advisory lock on the key makes a
    /// second save of a new draft wait for the first rather than fail on the
    /// unique key.
    /// </summary>
    private static async Task<SupplierReturn?> LockByKeyAsync(PosDbContext db, Guid key,
        CancellationToken ct)
    {
        // The key is hashed to a 64-bit advisory lock that is held until the transaction ends, so
        // no explicit unlock is needed.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"select pg_advisory_xact_lock(hashtextextended({"sr:" + key}, 0))", ct);
        // Once the advisory lock is held, the row lock adds a lock on the existing row. The query
        // returns null while no row has this key.
        return (await db.SupplierReturns.FromSqlInterpolated(
            $"select * from supplier_returns where client_key = {key} for update")
            .ToListAsync(ct)).FirstOrDefault();
    }

    /// <summary>
    /// Writes the draft's fields and lines onto the existing row, or adds a
    /// new one where there is none.
    /// </summary>
    private static async Task<SupplierReturn> TakeOverAsync(PosDbContext db,
        SupplierReturn? existing, SupplierReturn from, CancellationToken ct)
    {
        // Fresh line entities are built from the incoming lines, so the incoming objects are not
        // attached to this context.
        var lines = from.Lines.Select(l => new SupplierReturnLine
        {
            LineNo = l.LineNo, ProductId = l.ProductId, NameSnapshot = l.NameSnapshot,
            Qty = l.Qty, Reason = l.Reason, UnitValue = l.UnitValue, Amount = l.Amount,
            ReceiptLineId = l.ReceiptLineId, BatchNo = l.BatchNo, ExpiryDate = l.ExpiryDate,
        }).ToList();

        if (existing is null)
        {
            // A new return starts with no status or number assigned here. SaveAsync sets those
            // after this method when setting aside.
            var fresh = new SupplierReturn
            {
                ClientKey = from.ClientKey, SupplierId = from.SupplierId, Notes = from.Notes,
                ClaimTotal = from.ClaimTotal, CounterId = from.CounterId,
                CreatedBy = from.CreatedBy, CreatedAtUtc = from.CreatedAtUtc,
                Lines = lines,
            };
            db.SupplierReturns.Add(fresh);
            return fresh;
        }

        // The old lines are deleted straight in the database, inside the current transaction.
        // Without this, a shorter draft would keep its earlier extra lines.
        await db.SupplierReturnLines.Where(l => l.ReturnId == existing.Id).ExecuteDeleteAsync(ct);
        // Creation fields and the client key stay as first saved. Only the editable fields are
        // overwritten.
        existing.SupplierId = from.SupplierId;
        existing.Notes = from.Notes;
        existing.ClaimTotal = from.ClaimTotal;
        existing.CounterId = from.CounterId;
        foreach (var l in lines)
        {
            l.ReturnId = existing.Id;
            db.SupplierReturnLines.Add(l);
        }
        existing.Lines = lines;
        return existing;
    }

    /// <summary>
    /// The row shape read back from the counter UPDATE. Its column aliases match these property
    /// names.
    /// </summary>
    private sealed record Taken(int Number, long Seq);
}
