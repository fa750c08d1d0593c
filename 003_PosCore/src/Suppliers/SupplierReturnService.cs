/*
 * Runs the supplier-return claims for the till: a draft can be saved, set aside, handed over and
 * then decided or rejected, returned in one step, or cancelled or reversed. Every change first
 * checks the licence through WhyReadOnly. It then tidies and length-checks the free text, and for
 * a draft builds a model through ValidateAsync. It stamps the cashier, counter and clock time, and
 * passes the store an audit entry from Audit alongside the change. Map turns the store's outcome
 * into a result. Printing is separate and reports failures as text, so a finished return is never
 * undone by a printer.
 */
using System.Globalization;
using Pos.Core.Abstractions;
using Pos.Core.Audit;
using Pos.Core.Inventory;
using Pos.Core.Licensing;
using Pos.Core.Sales;

namespace Pos.Core.Suppliers;

/// <summary>The popup and then the Returns screen.</summary>
public sealed class SupplierReturnService : ISupplierReturns
{
    private readonly ISupplierReturnStore _store;
    private readonly ISupplierStore _suppliers;
    private readonly ISessionContext _session;
    private readonly ICounterIdentity _counter;
    private readonly IClock _clock;
    /// <summary>
    /// Optional: when it is null, PrintNoteAsync answers with a message instead of printing.
    /// </summary>
    private readonly IReceiptPrinter? _printer;
    private readonly ILicenceGate _licence;

    public SupplierReturnService(
        ISupplierReturnStore store,
        ISupplierStore suppliers,
        ISessionContext session,
        ICounterIdentity counter,
        IClock clock,
        ILicenceGate? licence = null,
        IReceiptPrinter? printer = null)
    {
        _store = store;
        _suppliers = suppliers;
        _session = session;
        _counter = counter;
        _clock = clock;
        _printer = printer;
        // A missing gate is replaced by OpenLicenceGate.Instance, so _licence is never null and
        // WhyReadOnly can use it without checks.
        _licence = licence ?? OpenLicenceGate.Instance;
    }

    /// <summary>What went wrong writing the slip: Return still happens, the slip
    /// can be reprinted from the return's screen.</summary>
    public string? LastPrintProblem { get; private set; }

    /// <summary>Why the claims can't be changed on this shop's licence, or
    /// nothing when they can. Viewing them is never restricted.</summary>
    public string? WhyReadOnly
    {
        get
        {
            // The write check comes first, so a read-only licence gives its own message even when
            // the plan also lacks suppliers.
            if (!_licence.CanWrite)
            {
                return "The licence is read-only, so returns to suppliers can't be made or changed.";
            }

            // Null here means every change method below may go ahead; any text becomes their
            // Refused message.
            return _licence.Has("suppliers")
                ? null
                : "Suppliers isn't part of this shop's plan, so suppliers can't be added or changed. Contact us to add it.";
        }
    }

    public Task<IReadOnlyList<ReturnListItem>> ListAsync(CancellationToken ct = default)
        => _store.ListAsync(ct);

    public Task<ReturnDetail?> GetAsync(long id, CancellationToken ct = default)
        => _store.GetAsync(id, ct);

    /// <summary>
    /// Only active suppliers are offered. The whole list is loaded and then filtered in memory.
    /// </summary>
    public async Task<IReadOnlyList<SupplierListItem>> SuppliersAsync(CancellationToken ct = default)
        => (await _suppliers.ListAsync(ct))
            .Where(s => s.IsActive)
            .Select(SupplierListItem.From)
            .ToList();

    public Task<(int SupplierId, IReadOnlyList<ReturnableLine> Lines)?> ReturnableAsync(long receiptId, CancellationToken ct = default)
        => _store.ReturnableAsync(receiptId, ct);

    public Task<IReadOnlyDictionary<int, decimal>> LastCostsAsync(
        int supplierId, IReadOnlyCollection<int> productIds, CancellationToken ct = default)
        => _store.LastCostsAsync(supplierId, productIds, ct);

    /// <summary>Writes the claim as it stands; no number, no stock, nothing
    /// printed.</summary>
    public async Task<SupplierReturnResult> SaveDraftAsync(ReturnDraft draft, CancellationToken ct = default)
    {
        // Each change method starts with this check, so nothing reaches the store on a restricted
        // licence; the list and get methods skip it.
        var why = WhyReadOnly;
        if (why is not null)
        {
            return new SupplierReturnResult.Refused(why);
        }

        // The supplier is discarded here because a draft writes no audit summary that would need
        // its name.
        var (model, _, errors) = await ValidateAsync(draft, ct);
        if (model is null)
        {
            return new SupplierReturnResult.Invalid(errors);
        }

        // Only the creation time is stamped: a draft carries no set-aside details.
        model.CreatedAtUtc = _clock.Now.UtcDateTime;
        return Map(await _store.SaveDraftAsync(model, ct));
    }

    /// <summary>Set the stock aside and assign the claim a number, with nothing
    /// sent back and no slip printed: the goods go out at another time, and
    /// <see cref="HandOverAsync"/> is the acknowledgement that they have.</summary>
    public async Task<SupplierReturnResult> SetAsideAsync(
        ReturnDraft draft, CancellationToken ct = default)
    {
        var why = WhyReadOnly;
        if (why is not null)
        {
            return new SupplierReturnResult.Refused(why);
        }

        var (model, supplier, errors) = await ValidateAsync(draft, ct);
        if (model is null)
        {
            return new SupplierReturnResult.Invalid(errors);
        }

        // One clock read is shared by the created and set-aside times and the audit entry, so all
        // three match exactly.
        var now = _clock.Now.UtcDateTime;
        model.CreatedAtUtc = now;
        model.SetAsideBy = _session.CashierName;
        model.SetAsideAtUtc = now;

        // Invariant culture fixes the separators whatever the counter's culture. For example, two
        // lines of qty 3 and 2 with a claim of 1500 read "Set aside for X: 2 items, 5 out of
        // stock, claim Rs 1,500.00".
        var outcome = await _store.SetAsideAsync(model, supplier!.Name, Audit("set aside",
            string.Create(CultureInfo.InvariantCulture,
                $"Set aside for {supplier.Name}: {model.Lines.Count} {(model.Lines.Count == 1 ? "item" : "items")}, {model.Lines.Sum(l => l.Qty):N0} out of stock, claim Rs {model.ClaimTotal:N2}"), now), ct);

        return Map(outcome);
    }

    /// <summary>Take the stock and close the claim, printing the note that goes
    /// with the goods only when asked: otherwise it's <see cref="PrintNoteAsync"/>.</summary>
    public async Task<SupplierReturnResult> ReturnNowAsync(
        ReturnDraft draft, bool printSlip = false, CancellationToken ct = default)
    {
        // Cleared before any check, so a print problem from an earlier call is never reported
        // against this one, even when this call is refused.
        LastPrintProblem = null;

        var why = WhyReadOnly;
        if (why is not null)
        {
            return new SupplierReturnResult.Refused(why);
        }

        var (model, supplier, errors) = await ValidateAsync(draft, ct);
        if (model is null)
        {
            return new SupplierReturnResult.Invalid(errors);
        }

        // A zero-value claim may be drafted or set aside, but not returned, since returning takes
        // the claim total off the balance.
        if (model.ClaimTotal <= 0)
        {
            return new SupplierReturnResult.Refused("The return is worth Rs 0. Enter a return price for at least one item.");
        }

        var now = _clock.Now.UtcDateTime;
        model.CreatedAtUtc = now;
        model.SetAsideBy = _session.CashierName;
        model.SetAsideAtUtc = now;

        var outcome = await _store.ReturnNowAsync(model, supplier!.Name, Audit("returned",
            string.Create(CultureInfo.InvariantCulture,
                $"Returned to {supplier.Name}: {model.Lines.Count} {(model.Lines.Count == 1 ? "item" : "items")}, {model.Lines.Sum(l => l.Qty):N0} out of stock, Rs {model.ClaimTotal:N2} off the balance"), now), ct);

        var result = Map(outcome);

        // Printing happens only after the store has saved the return. A print failure goes into
        // LastPrintProblem while the result stays Saved.
        if (printSlip && result is SupplierReturnResult.Saved saved)
        {
            LastPrintProblem = await PrintNoteAsync(saved.Return.Id, ct);
        }

        return result;
    }

    /// <summary>Undo a closed return: back off the stock and out of the
    /// balance. Logged, and the claim says so.</summary>
    public async Task<SupplierReturnResult> ReverseAsync(long id, string reason, CancellationToken ct = default)
    {
        var why = WhyReadOnly;
        if (why is not null)
        {
            return new SupplierReturnResult.Refused(why);
        }

        // OneLine collapses the whitespace, so a blank reason becomes null, and the 200-character
        // limit is counted after collapsing.
        var note = OneLine(reason);
        if (note is null || note.Length > SupplierReturnRules.MaxReason)
        {
            // The limit message is built by SupplierReturnRules.TooLong with the limit that was
            // broken.
            return new SupplierReturnResult.Refused(note is null ? "Say why the return is reversed" : SupplierReturnRules.TooLong(SupplierReturnRules.MaxReason));
        }

        var now = _clock.Now.UtcDateTime;
        return Map(await _store.ReverseReturnAsync(
            id, note, _session.CashierName, _counter.CounterId, now,
            Audit("reversed", $"Reversed: {note}", now), ct));
    }

    public Task<bool> DeleteDraftAsync(long id, CancellationToken ct = default)
    {
        // A restricted licence gives plain false, the same answer a failed store delete gives, so
        // callers can't tell the two apart.
        if (WhyReadOnly is not null)
        {
            return Task.FromResult(false);
        }

        return _store.DeleteDraftAsync(id, ct);
    }

    /// <summary>Record that the goods have gone out of the shop.</summary>
    public async Task<SupplierReturnResult> HandOverAsync(
        long id, string collectedBy, string? supplierRef, CancellationToken ct = default)
    {
        var why = WhyReadOnly;
        if (why is not null)
        {
            return new SupplierReturnResult.Refused(why);
        }

        // Both texts are collapsed to one line. A blank supplier reference becomes null and is
        // simply left out.
        var collector = OneLine(collectedBy);
        var reference = OneLine(supplierRef);
        if (collector is null || collector.Length > 80)
        {
            return new SupplierReturnResult.Refused(collector is null ? "Enter who collected the goods" : SupplierReturnRules.TooLong(80));
        }
        // The collector may have up to 80 characters and the supplier's reference up to 60.
        if (reference is { Length: > SupplierReturnRules.MaxRef })
        {
            return new SupplierReturnResult.Refused(SupplierReturnRules.TooLong(SupplierReturnRules.MaxRef));
        }

        var now = _clock.Now.UtcDateTime;
        // For example, collector "Ravi" with reference "R-12" gives "Handed over to Ravi, their
        // ref R-12".
        var resolution = "Handed over to " + collector
            + (reference is null ? string.Empty : ", their ref " + reference);
        return Map(await _store.HandOverAsync(
            id, collector, reference, _session.CashierName, now,
            Audit("handed over", resolution, now), ct));
    }

    /// <summary>The supplier's answer to a claim the shop gave them. Rejecting
    /// one isn't a number like the rest: ask it separately, <see cref="RejectAsync"/>.</summary>
    public async Task<SupplierReturnResult> DecideAsync(
        long id, SupplierDecision decision, string? amountText, string? note, CancellationToken ct = default)
    {
        var why = WhyReadOnly;
        if (why is not null)
        {
            return new SupplierReturnResult.Refused(why);
        }

        // A rejection or any other value throws rather than being refused, because picking the
        // method is the caller's job, not the user's input.
        if (decision is not (SupplierDecision.Credit or SupplierDecision.Refund or SupplierDecision.Replacement))
        {
            throw new ArgumentOutOfRangeException(nameof(decision), "Use RejectAsync for a rejection.");
        }

        // A replacement carries no amount. Credit and refund need text that parses to 2 decimals,
        // above 0 and at most 9,999,999; blank text is refused too.
        decimal? amount = null;
        if (decision != SupplierDecision.Replacement)
        {
            if (!Catalog.ProductRules.TryParseAmount(amountText, 2, out var parsed) || parsed is null or <= 0 or > Billing.Money.MaxAmount)
            {
                return new SupplierReturnResult.Refused("Enter the amount in rupees");
            }

            amount = parsed;
        }

        var reason = OneLine(note);
        if (reason is { Length: > SupplierReturnRules.MaxReason })
        {
            return new SupplierReturnResult.Refused(SupplierReturnRules.TooLong(SupplierReturnRules.MaxReason));
        }

        var now = _clock.Now.UtcDateTime;
        // For example, a credit of 1250.5 with the note "short dated" reads "Credit agreed: Rs
        // 1,250.50 (short dated)".
        var resolution = (decision switch
        {
            SupplierDecision.Credit => "Credit agreed: Rs " + amount!.Value.ToString("N2", CultureInfo.InvariantCulture),
            SupplierDecision.Refund => "Refunded: Rs " + amount!.Value.ToString("N2", CultureInfo.InvariantCulture),
            _ => "Replacement agreed",
        }) + (reason is null ? string.Empty : " (" + reason + ")");

        var result = await _store.DecideAsync(
            id, decision, amount, reason, _session.CashierName, now,
            Audit("decided", resolution, now), ct);

        return Map(result);
    }

    /// <summary>The supplier turned the claim down. What happens to the goods
    /// out the door is up to the shop (put the stock back or write it off), and
    /// with none given the claim stays open to resend.</summary>
    public async Task<SupplierReturnResult> RejectAsync(
        long id, RejectedOutcome? outcome, string? note, CancellationToken ct = default)
    {
        var why = WhyReadOnly;
        if (why is not null)
        {
            return new SupplierReturnResult.Refused(why);
        }

        var reason = OneLine(note);
        if (reason is { Length: > SupplierReturnRules.MaxReason })
        {
            return new SupplierReturnResult.Refused(SupplierReturnRules.TooLong(SupplierReturnRules.MaxReason));
        }

        var now = _clock.Now.UtcDateTime;
        // The business day comes from the clock's own wall time, while the stamps use UTC. These
        // are two separate reads of Now, so near midnight the day and the UTC date can differ.
        var businessDay = DateOnly.FromDateTime(_clock.Now.DateTime);

        // A null outcome falls to the default arm: the goods stay with the supplier and the claim
        // stays open.
        var resolution = (outcome switch
        {
            RejectedOutcome.BackOnSale => "Rejected by the supplier: put back on sale",
            RejectedOutcome.WrittenOff => "Rejected by the supplier: written off",
            _ => "Rejected by the supplier: claim kept open to try again",
        }) + (reason is null ? string.Empty : " (" + reason + ")");

        // The counter and business day are passed only here, among the decision methods, alongside
        // the chosen outcome.
        var result = await _store.RejectAsync(
            id, outcome, reason, _session.CashierName, _counter.CounterId, now, businessDay,
            Audit("rejected", resolution, now), ct);

        return Map(result);
    }

    public async Task<SupplierReturnResult> CancelAsync(long id, string reason, CancellationToken ct = default)
    {
        var why = WhyReadOnly;
        if (why is not null)
        {
            return new SupplierReturnResult.Refused(why);
        }

        var note = OneLine(reason);
        if (note is null || note.Length > SupplierReturnRules.MaxReason)
        {
            return new SupplierReturnResult.Refused(note is null ? "Say why the return is cancelled" : SupplierReturnRules.TooLong(SupplierReturnRules.MaxReason));
        }

        var now = _clock.Now.UtcDateTime;
        // Like reverse, a cancel needs a non-blank reason of at most 200 characters, and the
        // counter is passed to the store.
        return Map(await _store.CancelAsync(
            id, note, _session.CashierName, _counter.CounterId, now,
            Audit("cancelled", "Cancelled, goods back in stock: " + note, now), ct));
    }

    /// <summary>Print the return note, same as reprinting any receipt. Returns
    /// null on success, the reason it couldn't print otherwise: Return already
    /// happened by then, so this must never throw back over it.</summary>
    public async Task<string?> PrintNoteAsync(long id, CancellationToken ct = default)
    {
        // A counter without a printer gets a message rather than an exception.
        if (_printer is null)
        {
            return "No receipt printer is set up for this counter.";
        }

        var detail = await _store.GetAsync(id, ct);
        // An unknown id and an unnumbered draft get the same message, since only numbered returns
        // have a note to print.
        if (detail is null || detail.Return.ReturnNo is null)
        {
            return "This return has no number yet: set it aside first.";
        }

        var r = detail.Return;
        // Uses the latest stage reached: hand-over, else set-aside, else creation. The stored time
        // is marked as UTC before it is shown in local time.
        var at = new DateTimeOffset(DateTime.SpecifyKind(r.HandedOverAtUtc ?? r.SetAsideAtUtc ?? r.CreatedAtUtc, DateTimeKind.Utc)).ToLocalTime();

        try
        {
            // The note is built inside the callback, which receives the header and the paper width
            // in millimetres to lay it out.
            await _printer.PrintDocumentAsync(
                "Supplier return " + r.ReturnNo,
                (header, paperMm) => SupplierReturnNote.Build(header, r, detail.SupplierName, at, paperMm),
                "CLAIM VALUE", ct);
            return null;
        }
        catch (ReceiptPrinterException e)
        {
            return e.Message;
        }
    }

    // --- helpers ---

    private async Task<(SupplierReturn? model, Supplier? supplier, ReturnErrors? errors)> ValidateAsync(ReturnDraft draft, CancellationToken ct)
    {
        // Without a supplier id the supplier is null, and SupplierReturnRules.Validate decides
        // what that means for the draft.
        Supplier? supplier = draft.SupplierId is { } sid ? await _suppliers.GetAsync(sid, ct) : null;
        // A null model means the draft failed; the errors then go back to the caller as Invalid.
        var (model, errors) = SupplierReturnRules.Validate(draft, supplier, _session.CashierName, _counter.CounterId);
        return (model, supplier, errors);
    }

    /// <summary>
    /// Done becomes Saved with the stored return, and Refused keeps the store's message; any other
    /// outcome type throws.
    /// </summary>
    private static SupplierReturnResult Map(ReturnOutcome outcome) => outcome switch
    {
        ReturnOutcome.Done d => new SupplierReturnResult.Saved(d.Return),
        ReturnOutcome.Refused r => new SupplierReturnResult.Refused(r.Message),
        _ => throw new InvalidOperationException(),
    };

    /// <summary>A reason written on two lines or with tabs still fits on the
    /// slip's one.</summary>
    private static string? OneLine(string? text)
    {
        // Splitting on a null separator splits at any whitespace and drops empty pieces, so "Box\t
        // damaged\n twice " becomes "Box damaged twice", and null or all-blank text gives null.
        var joined = string.Join(' ', (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return joined.Length == 0 ? null : joined;
    }

    /// <summary>
    /// The summary is cut to 1000 characters, and the entity id is left as an empty string.
    /// </summary>
    private AuditEvent Audit(string action, string summary, DateTime now) => new AuditEvent
    {
        Entity = "supplier_return",
        EntityId = string.Empty,
        Action = action,
        Summary = summary.Length > 1000 ? summary[..1000] : summary,
        UserName = _session.CashierName,
        CounterId = _counter.CounterId,
        CreatedAtUtc = now,
    };
}
