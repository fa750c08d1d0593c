/*
 * Keeps a supplier ledger that only ever grows: it lists entries, adds new ones and adds
 * reversals, and each write goes through its own transaction. LinesAsync reads entries and
 * enriches them with goods receipt, invoice and return numbers, taking those from the original
 * entry when the line is a reversal. AddAsync and ReverseAsync take PostgreSQL locks before their
 * checks, so concurrent calls cannot both pass them. They then save the entry and its audit event
 * in one commit.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Pos.Core.Audit;
using Pos.Core.Suppliers;

namespace Pos.Infrastructure.Persistence;

/// <summary>
/// Appends opening balances and corrections, never updating or deleting an entry that has had effect.
/// A reversal is its own entry with the opposite sign: "a mistake does not disappear, it is counteracted".
/// </summary>
public sealed class SupplierLedgerStore : ISupplierLedgerStore
{
    /// <summary>
    /// Each method builds its own short-lived context from these options, so no tracked state is
    /// shared between calls.
    /// </summary>
    private readonly DbContextOptions<PosDbContext> _options;

    public SupplierLedgerStore(DbContextOptions<PosDbContext> options) => _options = options;

    /// <summary>
    /// The two lookups run as batched queries over deduplicated ids rather than one query per
    /// entry; entries without a receipt or return get null numbers.
    /// </summary>
    public async Task<IReadOnlyList<LedgerLine>> LinesAsync(int? supplierId = null, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);

        // A reversal shows what it undoes, so the list makes sense on its own.
        var entries = await db.SupplierLedger.AsNoTracking()
            .Where(e => supplierId == null || e.SupplierId == supplierId)
            .ToListAsync(ct);

        var receiptIds = entries.Where(e => e.GoodsReceiptId != null).Select(e => e.GoodsReceiptId!.Value)
            .Distinct().ToList();
        var returnIds = entries.Where(e => e.SupplierReturnId != null).Select(e => e.SupplierReturnId!.Value)
            .Distinct().ToList();
        var receipts = await db.GoodsReceipts.AsNoTracking().Where(g => receiptIds.Contains(g.Id))
            .ToDictionaryAsync(g => g.Id, g => (g.ReceiptNo, g.InvoiceNo), ct);
        var returns = await db.SupplierReturns.AsNoTracking().Where(r => returnIds.Contains(r.Id))
            .ToDictionaryAsync(r => r.Id, r => r.ReturnNo, ct);

        var byId = entries.ToDictionary(e => e.Id);
        // Holds the ids of entries that some loaded entry reverses; this drives the last flag on
        // each line.
        var reversed = entries.Where(e => e.ReversesEntryId != null).Select(e => e.ReversesEntryId!.Value).ToHashSet();

        return entries.Select(e =>
        {
            // A reversal borrows its original's references, so reversing a Bill entry tied to
            // receipt 7 shows receipt 7's numbers and kind Bill; if the original was not loaded,
            // the entry stands in for itself.
            var original = e.ReversesEntryId is { } id && byId.TryGetValue(id, out var o) ? o : e;
            var (receiptNo, invoiceNo) = original.GoodsReceiptId is { } gr && receipts.TryGetValue(gr, out var r)
                ? r : (null, null);
            var returnNo = original.SupplierReturnId is { } sr && returns.TryGetValue(sr, out var no) ? no : null;

            return new LedgerLine(e, receiptNo, invoiceNo, returnNo,
                e.ReversesEntryId != null ? original.Kind : null, reversed.Contains(e.Id));
        }).ToList();

    }

    /// <summary>
    /// Entries are keyed by the client that wrote them, the same way goods receipts are (a round trip,
    /// and a saved goods receipt's bill, retried after a lost reply, would otherwise be entered twice).
    /// What a balance counts as is serialised per supplier: two concurrent opening balances would
    /// otherwise both pass the check that one may exist.
    /// </summary>
    public async Task<LedgerOutcome> AddAsync(SupplierLedgerEntry entry, AuditEvent audit,
        CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // The advisory lock is keyed on a hash of the prefixed client key and held until the
        // transaction ends, so a retried submission waits here and then finds the first one's
        // committed row.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"select pg_advisory_xact_lock(hashtextextended({"sl:" + entry.ClientKey}, 0))", ct);

        var same = await db.SupplierLedger.FirstOrDefaultAsync(e => e.ClientKey == entry.ClientKey, ct);
        // A retry returns the stored entry and writes no second audit event.
        if (same != null) return new LedgerOutcome.Done(same);

        if (entry.Kind == LedgerKind.Opening)
        {
            // Locking the supplier row serialises opening balances for the same supplier even when
            // their client keys differ and so do not share the advisory lock.
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"select id from suppliers where id = {entry.SupplierId} for update", ct);

            // An opening balance that has been reversed no longer counts, so a new one may follow
            // it.
            var had = await db.SupplierLedger.AnyAsync(
                e => e.SupplierId == entry.SupplierId && e.Kind == LedgerKind.Opening
                     && !db.SupplierLedger.Any(r => r.ReversesEntryId == e.Id), ct);
            // Returning here disposes the transaction without committing it, so nothing is
            // written.
            if (had) return new LedgerOutcome.Refused(
                "This supplier already has an opening balance. Reverse it first to enter a new one.");
        }

        db.SupplierLedger.Add(entry);
        // The audit event is keyed by supplier id, formatted invariantly so the text does not
        // depend on the server's culture.
        audit.EntityId = entry.SupplierId.ToString(CultureInfo.InvariantCulture);
        db.AuditEvents.Add(audit);
        // The entry and its audit event are saved together and become visible only on commit.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        return new LedgerOutcome.Done(entry);
    }

    public async Task<LedgerOutcome> ReverseAsync(long entryId, string reason, string user,
        int counterId, DateOnly today, AuditEvent audit, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // The original is locked while we check whether it was already reversed; otherwise the
        // double reversal this is meant to prevent is one race away.
        var original = (await db.SupplierLedger.FromSqlInterpolated(
            $"select * from supplier_ledger where id = {entryId} for update").ToListAsync(ct)).FirstOrDefault();
        if (original == null) return new LedgerOutcome.Refused("That entry no longer exists.");

        // Only opening balances and manual ledger entries are reversed here; bills and credits
        // follow their documents, and a reversal is never reversed again.
        if (original.Kind is not (LedgerKind.Opening or LedgerKind.Payment))
            return new LedgerOutcome.Refused(original.Kind switch
            {
                LedgerKind.Bill => "A bill follows its goods receipt: reverse the receipt in Goods received instead.",
                LedgerKind.Credit => "A credit follows its return to the supplier.",
                _ => "A reversal can't be reversed. Record the entry again instead."
            });

        // This check runs while the original's row lock is held, so two concurrent reversals of
        // one entry cannot both pass it.
        if (await db.SupplierLedger.AnyAsync(e => e.ReversesEntryId == entryId, ct))
            return new LedgerOutcome.Refused("That entry was already reversed.");

        // The reversal takes the negated amount, a fresh client key, the note cut to 200
        // characters and today's date.
        var reversal = Reverse(original, reason, user, counterId, today);
        db.SupplierLedger.Add(reversal);
        audit.EntityId = original.SupplierId.ToString(CultureInfo.InvariantCulture);
        db.AuditEvents.Add(audit);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        return new LedgerOutcome.Done(reversal);
    }

    /// <summary>
    /// A reversal undoes its entry by counteracting it: the opposite sign, the same supplier, and a
    /// reference to what it reverses. Split into pure (testable without a database) so the rule is
    /// pinned down where it is easy to see it.
    /// </summary>
    internal static SupplierLedgerEntry Reverse(SupplierLedgerEntry original, string reason,
        string user, int counterId, DateOnly today) => new()
    {
        ClientKey = Guid.NewGuid(), SupplierId = original.SupplierId, Kind = LedgerKind.Reversal,
        Amount = -original.Amount, EntryDate = today, ReversesEntryId = original.Id,
        Note = reason.Length > 200 ? reason[..200] : reason, CreatedBy = user, CounterId = counterId,
        CreatedAtUtc = DateTime.UtcNow
    };
}
