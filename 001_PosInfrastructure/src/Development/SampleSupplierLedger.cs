/*
 * Keeps a supplier book in memory as a list of entries, each stored beside the receipt number,
 * supplier reference and return reference that a database would otherwise join in. The constructor
 * seeds rows through the private Add helper, which numbers each entry with WithId before appending
 * it. LinesAsync reads the list, and AddAsync and ReverseAsync append to it and record their audit
 * events. WithId always hands out one more than the highest id present, so an entry must be
 * appended before the next WithId call, or two rows would share an id.
 */
using Pos.Core.Audit;
using Pos.Core.Suppliers;
using Pos.Infrastructure.Persistence;

namespace Pos.Infrastructure.Development;

/// <summary>
/// A small book in memory, for debugging the supplier ledger without a database.
///
/// The seed lines are the opening balance, the invoices against goods receipts, the payments,
/// a return credit and one reversed payment. A person can judge the screens by hand against
/// these rows. The receipt and return numbers are names only.
/// </summary>
public sealed class SampleSupplierLedger : ISupplierLedgerStore
{
    /// <summary>
    /// Rows posted by AddAsync or ReverseAsync carry nulls in the three display fields, so only
    /// seeded rows show receipt and return references.
    /// </summary>
    private readonly List<(SupplierLedgerEntry E, string? ReceiptNumber, string? Ref, string? ReturnRef)> _rows = [];
    private readonly List<AuditEvent> _audit = [];

    /// <summary>
    /// With empty set to true the book starts with no rows, so the first id is 1 and the
    /// opening-balance guard has nothing to refuse.
    /// </summary>
    public SampleSupplierLedger(bool empty = false)
    {
        if (empty) return;

        Add(1, LedgerKind.Opening, 45000m, new DateOnly(2026, 9, 1), due: new DateOnly(2026, 10, 1), note: "From the old ledger book");
        Add(1, LedgerKind.Bill, 38450m, new DateOnly(2026, 9, 20), due: new DateOnly(2026, 10, 20), receipt: ("G02-000001", "AMT-5521"));
        Add(1, LedgerKind.Payment, -40000m, new DateOnly(2026, 10, 5), method: PaymentMethod.Bank, reference: "HBL-88213");
        Add(1, LedgerKind.Bill, 22180m, new DateOnly(2026, 10, 28), due: new DateOnly(2026, 11, 27), receipt: ("G02-000004", "AMT-5602"));
        Add(3, LedgerKind.Bill, 18960m, new DateOnly(2026, 11, 3), due: new DateOnly(2026, 11, 18), receipt: ("G02-000003", "KBA-77120"));
        Add(3, LedgerKind.Credit, -1990.08m, new DateOnly(2026, 11, 6), ret: "SR02-000001");
        Add(4, LedgerKind.Bill, 12400m, new DateOnly(2026, 10, 25), due: new DateOnly(2026, 11, 1), receipt: ("G02-000002", "SSW-3310"));
        Add(4, LedgerKind.Payment, -5000m, new DateOnly(2026, 10, 30), method: PaymentMethod.Cash);

        var orig = Add(4, LedgerKind.Payment, -2000m, new DateOnly(2026, 11, 2), method: PaymentMethod.Cheque, reference: "JC-0098812");
        // The reversal is numbered right after the payment it reverses and names that payment's
        // id, so LinesAsync flags the payment as reversed. It is built directly rather than
        // through ReverseAsync, so no audit event is recorded for it.
        _rows.Add((WithId(SupplierLedgerStore.Reverse(orig, "Entered twice", "Nadia Rahman", 2, new DateOnly(2026, 11, 2))), null, null, null));

        // A fully settled invoice with its payment, so a foreman can open
        // screen-sl-statement and look at a settled bill.
        Add(6, LedgerKind.Bill, 9800m, new DateOnly(2026, 10, 15), due: new DateOnly(2026, 11, 29), receipt: ("G02-000005", "MHS-1187"));
        Add(6, LedgerKind.Payment, -9800m, new DateOnly(2026, 10, 15), method: PaymentMethod.Cash, reference: "G02-000005", note: "Paid on delivery");
        Add(6, LedgerKind.Bill, 6250m, new DateOnly(2026, 11, 8), due: new DateOnly(2026, 12, 23), receipt: ("G02-000006", "MHS-1240"));

        // An invoice with no reference from the supplier's side, so the statement shows a row
        // with a blank `your ref`.
        Add(2, LedgerKind.Bill, 4200m, new DateOnly(2026, 11, 10), due: new DateOnly(2026, 11, 10), receipt: ("G02-000007", null));
        Add(2, LedgerKind.Payment, -4200m, new DateOnly(2026, 11, 10), method: PaymentMethod.Cash, reference: "G02-000007", note: "Paid on delivery");
    }

    public Task<IReadOnlyList<LedgerLine>> LinesAsync(int? supplierId = null, CancellationToken ct = default)
    {
        // ToDictionary throws on a repeated key, so this lookup depends on WithId keeping ids
        // unique.
        var byId = _rows.ToDictionary(r => r.E.Id, r => r);
        // A row only names what it reverses, so the set of reversed ids is built once per call
        // rather than re-scanning the book for every line.
        var reversed = _rows.Where(r => r.E.ReversesEntryId is not null).Select(r => r.E.ReversesEntryId!.Value).ToHashSet();
        return Task.FromResult<IReadOnlyList<LedgerLine>>(_rows
            .Where(r => supplierId is null || r.E.SupplierId == supplierId)
            .Select(r =>
            {
                // A reversal row takes its display fields from the row it reverses, so it shows
                // the original's receipt and references. Any other row, or a reversal whose target
                // id is not found, uses its own fields.
                var target = r.E.ReversesEntryId is long targetId && byId.TryGetValue(targetId, out var t) ? t : r;
                // The kind of the reversed entry is filled in only for reversal rows. Reversed is
                // true for any row that another row names as its target.
                return new LedgerLine(r.E, target.ReceiptNumber, target.Ref, target.ReturnRef,
                    r.E.ReversesEntryId is null ? null : target.E.Kind,
                    IsReversed: reversed.Contains(r.E.Id));
            })
            .ToList());
    }

    public Task<LedgerOutcome> AddAsync(SupplierLedgerEntry entry, AuditEvent audit, CancellationToken ct = default)
    {
        // The count rises before the duplicate check, so a retry that returns an existing entry is
        // still counted.
        AddCalls++;

        // A retry of the same moment returns what is already there rather than posting twice.
        if (_rows.FirstOrDefault(r => r.E.ClientKey == entry.ClientKey) is { E: not null } dup)
            return Task.FromResult<LedgerOutcome>(new LedgerOutcome.Done(dup.E));

        // The opening-balance guard: one per supplier unless the earlier one was reversed.
        var reversed = _rows.Where(r => r.E.ReversesEntryId is not null).Select(r => r.E.ReversesEntryId!.Value).ToHashSet();
        // An opening balance is allowed again once the earlier one has been reversed. For example,
        // supplier 1's seeded balance blocks a new one until a reversal names its id.
        if (entry.Kind == LedgerKind.Opening
            && _rows.Any(r => r.E.SupplierId == entry.SupplierId && r.E.Kind == LedgerKind.Opening && !reversed.Contains(r.E.Id)))
            return Task.FromResult<LedgerOutcome>(new LedgerOutcome.Refused(
                "This supplier already has an opening balance. Reverse it first to enter a new one."));

        // WithId writes the id into the caller's own entry object, so the Done outcome returns
        // that object with its new id. Refusals and retries never reach this point and leave the
        // audit list unchanged.
        _rows.Add((WithId(entry), null, null, null));
        _audit.Add(audit);
        return Task.FromResult<LedgerOutcome>(new LedgerOutcome.Done(entry));
    }

    public Task<LedgerOutcome> ReverseAsync(long entryId, string reason, string user, int counterId, DateOnly today, AuditEvent audit, CancellationToken ct = default)
    {
        // When no id matches, FirstOrDefault returns the default tuple, whose entry is null; the
        // check below relies on this.
        var target = _rows.FirstOrDefault(r => r.E.Id == entryId).E;
        if (target is null)
            return Task.FromResult<LedgerOutcome>(new LedgerOutcome.Refused("That entry no longer exists."));
        // Invoices and returns are always refused, whatever their amount.
        if (target.Kind is not (LedgerKind.Payment or LedgerKind.Opening))
            return Task.FromResult<LedgerOutcome>(new LedgerOutcome.Refused("Only a payment or an opening balance can be reversed here."));
        // Each entry can be reversed only once. Once a reversal names the entry, later attempts
        // are refused before any row or audit event is added.
        if (_rows.Any(r => r.E.ReversesEntryId == entryId))
            return Task.FromResult<LedgerOutcome>(new LedgerOutcome.Refused("That entry was already reversed."));

        var e = WithId(SupplierLedgerStore.Reverse(target, reason, user, counterId, today));
        _rows.Add((e, null, null, null));
        _audit.Add(audit);
        return Task.FromResult<LedgerOutcome>(new LedgerOutcome.Done(e));
    }

    /// <summary>
    /// Counts only AddAsync calls; seeding and reversals do not change it.
    /// </summary>
    public int AddCalls { get; private set; }
    public IReadOnlyList<AuditEvent> Audit => _audit;

    private SupplierLedgerEntry WithId(SupplierLedgerEntry e)
    {
        // For the full seed of fifteen rows with ids 1 to 15, the next id is 16.
        e.Id = _rows.Count == 0 ? 1 : _rows.Max(r => r.E.Id) + 1;
        return e;
    }

    /// <summary>The demo keys every invoice's receipt off `100 + SupplierId` and every return
    /// off `200 + SupplierId`, without the demo pretending to name them.</summary>
    private SupplierLedgerEntry Add(int supplierId, LedgerKind kind, decimal amount, DateOnly date,
        DateOnly? due = null, PaymentMethod? method = null, string? reference = null, string? note = null,
        (string Receipt, string? Ref)? receipt = null, string? ret = null)
    {
        // A fresh Guid per seed keeps seeded rows from matching any ClientKey that AddAsync later
        // compares against.
        var e = new SupplierLedgerEntry
        {
            ClientKey = Guid.NewGuid(), SupplierId = supplierId, Kind = kind, Amount = amount, EntryDate = date,
            DueDate = due, Method = method, Reference = reference, Note = note,
            GoodsReceiptId = receipt is null ? null : 100 + supplierId,
            SupplierReturnId = ret is null ? null : 200 + supplierId,
            CreatedBy = "Nadia Rahman", CounterId = 2, CreatedAtUtc = date.ToDateTime(new TimeOnly(9, 0), DateTimeKind.Utc),
        };
        // The numbered entry is returned so the constructor can build the seeded reversal from it.
        var saved = WithId(e);
        // The receipt pair is split into the number and the supplier's reference. A null reference
        // leaves that field blank, as with supplier 2's invoice.
        _rows.Add((saved, receipt?.Receipt, receipt?.Ref, ret));
        return saved;
    }
}
