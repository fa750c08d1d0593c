/*
 * Keeps supplier returns in a list in memory and serves them through the store interface. The
 * constructor seeds either a full set of sample returns at different stages, a smaller set that
 * was all returned in one go, or nothing. A return moves from draft to set aside to handed over,
 * and then to returned or cancelled. Each move after set-aside goes through Step, which finds the
 * return by id and refuses unless the status fits and the supplier decision is still Pending.
 * Drafts and set-aside requests are matched on ClientKey, so a repeated request replaces a draft
 * or gets back the stored return. Ids and return numbers come from two counters that only rise,
 * and SetAsideCalls and LastStep let tests see what was called.
 */
using Pos.Core.Audit;
using Pos.Core.Suppliers;
using Pos.Infrastructure.Persistence;

namespace Pos.Infrastructure.Development;

public sealed class SampleSupplierReturnStore : ISupplierReturnStore
{
    private readonly ISupplierStore _suppliers;
    private readonly List<SupplierReturn> _returns = new();
    /// <summary>
    /// _nextSeq starts at 4 because the seeds already hold numbers 1 to 3; ids count from 1 and are
    /// never reused, even after a draft is deleted.
    /// </summary>
    private long _nextId = 1, _nextSeq = 4;
    /// <summary>
    /// With empty set, the list stays empty; simple seeds three returns each returned in one go,
    /// the last then cancelled; otherwise four returns are seeded, one each from draft to returned.
    /// </summary>
    public SampleSupplierReturnStore(ISupplierStore suppliers, bool empty = false, bool simple = false)
    {
        _suppliers = suppliers;
        if (empty) return;

        if (simple)
        {
            var t = new DateTime(2026, 11, 11, 5, 10, 0, DateTimeKind.Utc);
            Add(OneStep("SR02-000001", 1, t.AddDays(-6), Line(4, "Pepsi 1.5 L", 6, ReturnReason.Other, 170m)));
            Add(OneStep("SR02-000002", 2, t.AddDays(-1), Line(1, "Olper's Full Cream Milk 1 L", 16, ReturnReason.Damaged, 335m, "OL-2311", new DateOnly(2026, 11, 10)),
                Line(10, "Nestlé Dahi 400 g", 6, ReturnReason.Damaged, 205m, "ND-88", new DateOnly(2026, 11, 9))));
            // 8292m / 100 gives 82.92, so this line's amount is 12 × 82.92 = 995.04.
            var c = OneStep("SR02-000003", 3, t, Line(5, "Lay's Masala 75 g", 12, ReturnReason.Expired, 8292m / 100));
            // Cancelled after OneStep, so this return keeps its Credit decision and agreed amount
            // alongside the cancel fields.
            c.Status = SupplierReturnStatus.Cancelled; c.CancelledBy = "Ayesha Khan"; c.CancelledAtUtc = t.AddHours(1); c.CancelReason = "Saved for the wrong supplier";
            Add(c);
            return;
        }

        var t0 = new DateTime(2026, 11, 11, 5, 10, 0, DateTimeKind.Utc);
        var done1 = Make("SR02-000001", 1, SupplierReturnStatus.Closed, t0.AddDays(-6),
            Line(4, "Pepsi 1.5 L", 6, ReturnReason.Other, 170m));
        done1.HandedOverAtUtc = t0.AddDays(-5); done1.HandedOverBy = "Ayesha Khan"; done1.CollectedBy = "Imran (Al-Madina van)";
        // The agreed 1020 equals the claim total, 6 × 170 from the single line.
        done1.Decision = SupplierDecision.Credit; done1.AgreedAmount = 1020m; done1.DecidedBy = "Ayesha Khan";
        done1.DecidedAtUtc = t0.AddDays(-2); done1.DecisionNote = "Credit note CN-2231";
        Add(done1);

        // handed over, still waiting on the supplier's decision
        var done2 = Make("SR02-000002", 2, SupplierReturnStatus.HandedOver, t0.AddDays(-1),
            Line(1, "Olper's Full Cream Milk 1 L", 16, ReturnReason.Damaged, 335m, "OL-2311", new DateOnly(2026, 11, 10)),
            Line(10, "Nestlé Dahi 400 g", 6, ReturnReason.Damaged, 205m, "ND-88", new DateOnly(2026, 11, 9)));
        done2.HandedOverAtUtc = t0.AddHours(-20); done2.HandedOverBy = "Bilal Ahmed"; done2.CollectedBy = "Naveed (Punjab Dairy)"; done2.SupplierRef = "GP-7781";
        Add(done2);

        // Same unit price as in the simple set but 24 units, giving a claim of 1990.08.
        Add(Make("SR02-000003", 3, SupplierReturnStatus.Held, t0,
            Line(5, "Lay's Masala 75 g", 24, ReturnReason.Expired, 8292m / 100)));

        // still being worked on - no number yet
        var draft = Make(null, 4, SupplierReturnStatus.Draft, t0.AddHours(2),
            Line(6, "Super Kernel Basmati 5 kg", 2, ReturnReason.Defective, 2180m));
        // Clearing the set-aside fields that Make fills in makes ListAsync fall back to this
        // draft's creation time and creator.
        draft.SetAsideAtUtc = null; draft.SetAsideBy = null;
        Add(draft);
    }

    /// <summary>
    /// Counts every SetAsideAsync call, including those made through ReturnNowAsync and repeats
    /// that change nothing.
    /// </summary>
    public int SetAsideCalls { get; private set; }
    /// <summary>
    /// Name of the status a return was left in by the last step that Step let through.
    /// </summary>
    public string? LastStep { get; private set; }

    /// <summary>
    /// Amount is quantity times unit value rounded to two places with Math.Round's default
    /// midpoint-to-even rule; 16 × 335 gives 5360.
    /// </summary>
    private static SupplierReturnLine Line(int productId, string name, int qty, ReturnReason reason, decimal value,
        string? batch = null, DateOnly? expiry = null) => new()
        { ProductId = productId, NameSnapshot = name, Qty = qty, Reason = reason, UnitValue = value, Amount = Math.Round(qty * value, 2), BatchNo = batch, ExpiryDate = expiry };

    /// <summary>
    /// ClaimTotal sums the line amounts, and lines are numbered from 1 in the order given by
    /// changing the passed line objects themselves; set-aside time and person are filled in as if
    /// set aside at creation.
    /// </summary>
    private static SupplierReturn Make(string? number, int supplierId, SupplierReturnStatus status, DateTime at, params SupplierReturnLine[] lines) => new()
    {
        ClientKey = Guid.NewGuid(), ReturnNo = number, SupplierId = supplierId, Status = status,
        ClaimTotal = lines.Sum(l => l.Amount), CounterId = 2, CreatedBy = "Bilal Ahmed", CreatedAtUtc = at,
        SetAsideBy = "Bilal Ahmed", SetAsideAtUtc = at,
        Lines = lines.Select((l, i) => { l.LineNo = i + 1; return l; }).ToList()
    };

    /// <summary>
    /// Builds a return that was set aside, handed over and credited for its full claim at the same
    /// moment by the same person.
    /// </summary>
    private static SupplierReturn OneStep(string number, int supplierId, DateTime at, params SupplierReturnLine[] lines)
    {
        var r = Make(number, supplierId, SupplierReturnStatus.Closed, at, lines);
        r.DecidedAtUtc = r.HandedOverAtUtc = at;
        r.Decision = SupplierDecision.Credit;
        r.AgreedAmount = r.ClaimTotal;
        r.HandedOverBy = r.DecidedBy = r.SetAsideBy;
        return r;
    }

    /// <summary>
    /// Only new returns come through here; replaced drafts keep the id of the return they replace.
    /// </summary>
    private void Add(SupplierReturn r) { r.Id = _nextId++; _returns.Add(r); }

    /// <summary>
    /// A supplier the supplier store can't find shows as "Supplier".
    /// </summary>
    private async Task<string> SupplierName(int id) => (await _suppliers.GetAsync(id))?.Name ?? "Supplier";

    public async Task<IReadOnlyList<ReturnListItem>> ListAsync(CancellationToken ct = default)
    {
        var rows = new List<ReturnListItem>();
        foreach (var r in _returns)
            rows.Add(new ReturnListItem(r.Id, r.ReturnNo, r.Status, r.Decision, r.Outcome, await SupplierName(r.SupplierId),
                r.SetAsideAtUtc ?? r.CreatedAtUtc, r.Lines.Count, r.Lines.Sum(l => l.Qty), r.ClaimTotal, r.AgreedAmount, r.SetAsideBy ?? r.CreatedBy));
        // Drafts have no set-aside time, so they sort by creation time; the list is newest first
        // across all returns.
        return rows.OrderByDescending(r => r.AtUtc).ToList();
    }

    public async Task<ReturnDetail?> GetAsync(long id, CancellationToken ct = default)
    {
        var r = _returns.FirstOrDefault(x => x.Id == id);
        // The counter label is the same for every return here.
        return r is null ? null : new ReturnDetail(r, await SupplierName(r.SupplierId), "Counter 02", null);
    }

    /// <summary>
    /// The receipt id is not used: every receipt gives supplier 1 with the same two lines, named
    /// from seed products at the index one less than their product ids, with no batch or expiry.
    /// </summary>
    public Task<(int SupplierId, IReadOnlyList<ReturnableLine> Lines)?> ReturnableAsync(long receiptId, CancellationToken ct = default)
        => Task.FromResult<(int, IReadOnlyList<ReturnableLine>)?>((1,
            [
                new ReturnableLine(11, 5, DevelopmentSeed.Products[4].Name, 102, (decimal)8292 / 100, null!, null),
                new ReturnableLine(12, 4, DevelopmentSeed.Products[3].Name, 18, 170m, null!, null),
            ]));

    public Task<IReadOnlyDictionary<int, decimal>> LastCostsAsync(int supplierId, IReadOnlyCollection<int> productIds, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyDictionary<int, decimal>>(productIds.Distinct().ToDictionary(id => id, id => DevelopmentSeed.Products[id - 1].Cost ?? 0m));

    public Task<ReturnOutcome> SaveDraftAsync(SupplierReturn draft, CancellationToken ct = default)
    {
        var existing = _returns.FirstOrDefault(r => r.ClientKey == draft.ClientKey);
        // A ClientKey already stored past draft stage means that draft was set aside, so saving it
        // again is refused.
        if (existing is not null && existing.Status != SupplierReturnStatus.Draft)
            return Task.FromResult<ReturnOutcome>(new ReturnOutcome.Refused($"This return was already set aside as {existing.ReturnNo}."));
        // The stored draft is swapped for the new object under the same id, which moves it to the
        // end of the list.
        if (existing is not null) { _returns.Remove(existing); draft.Id = existing.Id; _returns.Add(draft); }
        else Add(draft);
        return Task.FromResult<ReturnOutcome>(new ReturnOutcome.Done(draft));
    }

    public Task<ReturnOutcome> SetAsideAsync(SupplierReturn ret, string supplierName, AuditEvent audit, CancellationToken ct = default)
    {
        SetAsideCalls++;
        var existing = _returns.FirstOrDefault(r => r.ClientKey == ret.ClientKey);
        // A repeated set-aside for a return already past draft gets back what is stored, without
        // taking a new number.
        if (existing is not null && existing.Status != SupplierReturnStatus.Draft)
            return Task.FromResult<ReturnOutcome>(new ReturnOutcome.Done(existing));
        if (existing is not null) { _returns.Remove(existing); ret.Id = existing.Id; _returns.Add(ret); }
        else Add(ret);
        ret.Status = SupplierReturnStatus.Held;
        // The sequence rises only here, so drafts never use up a number; set-aside time and person
        // stay as the caller sent them.
        ret.ReturnNo = SupplierReturnRules.FormatNumber(2, _nextSeq++);
        return Task.FromResult<ReturnOutcome>(new ReturnOutcome.Done(ret));
    }

    // set aside and returned in one go
    public async Task<ReturnOutcome> ReturnNowAsync(SupplierReturn ret, string supplierName, AuditEvent audit, CancellationToken ct = default)
    {
        var done = await SetAsideAsync(ret, supplierName, audit, ct);
        // Only a return that SetAsideAsync leaves in Held is moved on, so a repeat for one
        // already handed over or returned comes back unchanged; handover and decision copy the
        // set-aside time and person, credited for the full claim.
        if (done is ReturnOutcome.Done d && d.Return is { Status: SupplierReturnStatus.Held } r)
        {
            r.Status = SupplierReturnStatus.Closed;
            r.Decision = SupplierDecision.Credit;
            r.AgreedAmount = r.ClaimTotal;
            r.HandedOverBy = r.DecidedBy = r.SetAsideBy;
            r.HandedOverAtUtc = r.DecidedAtUtc = r.SetAsideAtUtc;
        }
        return done;
    }

    public Task<ReturnOutcome> ReverseReturnAsync(long id, string reason, string user, int counterId, DateTime nowUtc, AuditEvent audit, CancellationToken ct = default)
    {
        var r = _returns.FirstOrDefault(x => x.Id == id);
        // Only a credited, returned return qualifies; cancelling it changes the status, so a
        // second reversal is refused.
        if (r is null || r.Status != SupplierReturnStatus.Closed || r.Decision != SupplierDecision.Credit)
            return Task.FromResult<ReturnOutcome>(new ReturnOutcome.Refused("Only a saved return can be reversed, once."));
        r.Status = SupplierReturnStatus.Cancelled; r.CancelledBy = user; r.CancelledAtUtc = nowUtc; r.CancelReason = reason;
        return Task.FromResult<ReturnOutcome>(new ReturnOutcome.Done(r));
    }

    public Task<bool> DeleteDraftAsync(long id, CancellationToken ct = default)
        => Task.FromResult(_returns.RemoveAll(r => r.Id == id && r.Status == SupplierReturnStatus.Draft) > 0);

    public Task<ReturnOutcome> HandOverAsync(long id, string collectedBy, string? supplierRef, string user, DateTime nowUtc, AuditEvent audit, CancellationToken ct = default)
        => Step(id, SupplierReturnStatus.Held, r => { r.Status = SupplierReturnStatus.HandedOver; r.CollectedBy = collectedBy; r.SupplierRef = supplierRef; r.HandedOverBy = user; r.HandedOverAtUtc = nowUtc; });

    public Task<ReturnOutcome> DecideAsync(long id, SupplierDecision decision, decimal? amount, string? note, string user, DateTime nowUtc, AuditEvent audit, CancellationToken ct = default)
        => Step(id, SupplierReturnStatus.HandedOver, r =>
        {
            r.Decision = decision; r.AgreedAmount = amount; r.DecisionNote = note; r.DecidedBy = user; r.DecidedAtUtc = nowUtc;
            // A Rejected decision keeps the return in HandedOver, but since the decision is no longer
            // Pending, Step refuses every later step for it, including another decision or a
            // rejection.
            if (decision != SupplierDecision.Rejected) r.Status = SupplierReturnStatus.Closed;
        });

    public Task<ReturnOutcome> RejectAsync(long id, RejectedOutcome? outcome, string? note, string user, int counterId, DateTime nowUtc, DateOnly today, AuditEvent audit, CancellationToken ct = default)
    {
        var r = _returns.FirstOrDefault(x => x.Id == id);
        // The expiry check runs before Step, so for expired goods this message is returned even
        // when Step would have refused the return anyway.
        if (outcome == RejectedOutcome.BackOnSale && r is not null && SupplierReturnRules.HasExpired(r, today))
            return Task.FromResult<ReturnOutcome>(new ReturnOutcome.Refused("Expired goods can't go back on sale. Write them off instead."));
        // Any status is accepted here, as long as the decision is still Pending.
        return Step(id, null, x =>
        {
            x.DecisionNote = note;
            // With no outcome only the note is saved and the return keeps its status and Pending
            // decision, so a later decision is still possible.
            if (outcome is not null) { x.Decision = SupplierDecision.Rejected; x.Outcome = outcome; x.DecidedBy = user; x.DecidedAtUtc = nowUtc; x.Status = SupplierReturnStatus.Closed; }
        });
    }

    public Task<ReturnOutcome> CancelAsync(long id, string reason, string user, int counterId, DateTime nowUtc, AuditEvent audit, CancellationToken ct = default)
        => Step(id, SupplierReturnStatus.Held, r =>
        { r.Status = SupplierReturnStatus.Cancelled; r.CancelledBy = user; r.CancelledAtUtc = nowUtc; r.CancelReason = reason; });

    private Task<ReturnOutcome> Step(long id, SupplierReturnStatus? required, Action<SupplierReturn> apply)
    {
        var r = _returns.FirstOrDefault(x => x.Id == id);
        // A null required status skips the status check; the Pending decision check always
        // applies.
        if (r is null || (required is not null && r.Status != required) || r.Decision != SupplierDecision.Pending)
            return Task.FromResult<ReturnOutcome>(new ReturnOutcome.Refused("That step doesn't fit this return now."));
        apply(r);
        LastStep = r.Status.ToString();
        return Task.FromResult<ReturnOutcome>(new ReturnOutcome.Done(r));
    }
}
