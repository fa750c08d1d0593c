/*
 * Carries out the supplier accounts screen's reads and writes, and decides who may use them. Reads
 * check only that the session is an owner. Every write first asks WhyReadOnly and then validates
 * its input through SupplierLedgerRules. It then looks up the supplier, builds a ledger entry and
 * an audit event, and hands both to the ledger store in a single AddAsync or ReverseAsync call.
 * Map turns the store's outcome into a LedgerResult.
 */
using System.Globalization;
using Pos.Core.Abstractions;
using Pos.Core.Audit;
using Pos.Core.Inventory;
using Pos.Core.Licensing;
using Pos.Core.Sales;

namespace Pos.Core.Suppliers;

/// <summary>
/// What the supplier accounts screen can see and do. Only an owner sees accounts and
/// statements or writes to the ledger. Writes also need a licence that can write and
/// includes suppliers.
/// </summary>
public sealed class SupplierAccountService : ISupplierAccounts
{
    private readonly ISupplierLedgerStore _ledger;
    private readonly ISupplierStore _suppliers;
    private readonly ISessionContext _session;
    private readonly ICounterIdentity _counter;
    private readonly IClock _clock;
    private readonly IReceiptPrinter? _printer;
    private readonly ILicenceGate _licence;

    public SupplierAccountService(ISupplierLedgerStore store, ISupplierStore suppliers,
        ISessionContext session, ICounterIdentity counter,
        IClock clock, ILicenceGate? licence = null, IReceiptPrinter? printer = null)
    {
        _ledger = store;
        _suppliers = suppliers;
        _session = session;
        _counter = counter;
        _clock = clock;
        _printer = printer;
        // With no licence gate given, OpenLicenceGate.Instance is used, so the write checks rest
        // on whatever that gate reports.
        _licence = licence ?? OpenLicenceGate.Instance;
    }

    /// <summary>
    /// Owner only, nobody else sees a balance or reads a supplier's history.
    /// </summary>
    public bool CanSee => _session.IsOwner;

    public string? WhyReadOnly
    {
        get
        {
            // The checks run in order: owner, writable licence, then the suppliers feature. The
            // first one that fails gives the message, and null means writes are allowed. A
            // non-owner gets the owner message even when the licence is also read-only.
            if (!_session.IsOwner)
            {
                return "Only an owner can see or record money owed to suppliers.";
            }
            if (!_licence.CanWrite)
            {
                return "The licence is read-only, so payments can't be recorded.";
            }
            return _licence.Has("suppliers")
                ? null
                : "Suppliers isn't part of this shop's plan, so suppliers can't be added or changed. Contact us to add it.";
        }
    }

    /// <summary>
    /// The day comes from the clock-time part of Now, not its UTC time, so it follows the clock's
    /// own offset.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(_clock.Now.DateTime);

    /// <summary>
    /// Every supplier that is active or has a balance. Nothing for anyone but an owner.
    /// </summary>
    public async Task<IReadOnlyList<SupplierAccount>> AccountsAsync(CancellationToken ct = default)
    {
        if (!CanSee)
        {
            return Array.Empty<SupplierAccount>();
        }
        var lines = await _ledger.LinesAsync(ct: ct);
        // Groups all ledger lines by supplier. Reversal state is dropped here, and only the bare
        // entries are passed on to Account.
        var bySupplier = lines.GroupBy(l => l.Entry.SupplierId).ToDictionary(g => g.Key, g => g.Select(l => l.Entry).ToList());
        var suppliers = await _suppliers.ListAsync(ct);
        // A supplier with no lines gets an empty list. An inactive supplier stays in the result
        // only while its balance isn't zero.
        return suppliers.Select(s => SupplierLedgerRules.Account(s, bySupplier.GetValueOrDefault(s.Id) ?? [], Today))
            .Where(a => a.IsActive || a.Balance != 0m).ToList();
    }

    /// <summary>The total paid to suppliers on days in a range, leaving out reversed payments.</summary>
    public async Task<decimal> PaidAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // Payments are stored negative, so negating each Amount sums them as positive. Payments of
        // -500 and -250 inside the range give 750, and both ends of the range are included.
        var lines = await _ledger.LinesAsync(ct: ct);
        return lines.Where(l => l.Entry.Kind == LedgerKind.Payment && !l.IsReversed
            && l.Entry.EntryDate >= from && l.Entry.EntryDate <= to).Sum(l => -l.Entry.Amount);
    }

    public async Task<Statement?> StatementAsync(int supplierId, DateOnly from, DateOnly to,
        CancellationToken ct = default)
    {
        if (!CanSee)
        {
            return null;
        }
        // A null result covers both a non-owner and an unknown supplier id.
        var supplier = await _suppliers.GetAsync(supplierId, ct);
        if (supplier is null)
        {
            return null;
        }
        var lines = await _ledger.LinesAsync(supplierId, ct);
        return SupplierLedgerRules.Statement(supplier, lines, from, to);
    }

    /// <summary>
    /// Records money paid to a supplier against what they are owed.
    /// </summary>
    public async Task<LedgerResult> RecordPaymentAsync(PaymentDraft draft, CancellationToken ct = default)
    {
        var refusal = WhyReadOnly;
        if (refusal is not null)
        {
            return new LedgerResult.Refused(refusal);
        }

        // The code treats an empty error list as meaning that amount, method and date are all set,
        // which is what the ! operators below rely on.
        var (amount, method, date, reference, note, errors) = SupplierLedgerRules.ValidatePayment(draft, Today);
        if (errors.Count > 0)
        {
            return new LedgerResult.Invalid(errors);
        }
        var supplier = await _suppliers.GetAsync(draft.SupplierId, ct);
        if (supplier is null)
        {
            return new LedgerResult.Refused("This supplier no longer exists.");
        }
        // The amount is negated so that the payment reduces what the supplier is owed.
        var entry = Entry(draft.ClientKey, supplier.Id, LedgerKind.Payment, -amount!.Value, date!.Value);
        entry.Method = method!.Value;
        entry.Reference = reference;
        entry.Note = note;
        // Invariant formatting keeps the audit text the same whatever the culture, and ", ref" is
        // added only when a reference was given.
        var audit = Audit(supplier.Id, "payment", FormattableString.Invariant(
            $"Paid {supplier.Name} Rs {amount.Value:N2} by {SupplierLedgerRules.MethodText(method.Value)} on {date.Value:dd/MM/yyyy}{(reference is null ? "" : ", ref " + reference)}"));
        return Map(await _ledger.AddAsync(entry, audit, ct));
    }

    /// <summary>
    /// Records what a supplier is already owed as an opening balance, due on the day it
    /// is dated. It takes the same checks as a payment.
    /// </summary>
    public async Task<LedgerResult> AddOpeningAsync(Guid clientKey, int supplierId, string? amountText,
        string? dateText, string? note, CancellationToken ct = default)
    {
        var refusal = WhyReadOnly;
        if (refusal is not null)
        {
            return new LedgerResult.Refused(refusal);
        }
        // Method is fixed at Cash only to pass the shared payment validation. The method and
        // reference that come back are thrown away.
        var (amount, _, date, _, cleanNote, errors) = SupplierLedgerRules.ValidatePayment(
            new PaymentDraft { AmountText = amountText, Method = PaymentMethod.Cash, DateText = dateText, Note = note }, Today);
        if (errors.Count > 0)
        {
            return new LedgerResult.Invalid(errors);
        }
        var supplier = await _suppliers.GetAsync(supplierId, ct);
        if (supplier is null)
        {
            return new LedgerResult.Refused("This supplier no longer exists.");
        }
        // An opening keeps its amount positive because it is owed, and it falls due on its own
        // entry date.
        var entry = Entry(clientKey, supplier.Id, LedgerKind.Opening, amount!.Value, date!.Value);
        entry.DueDate = date;
        entry.Note = cleanNote;
        var audit = Audit(supplier.Id, "opening", FormattableString.Invariant(
            $"Opening balance for {supplier.Name}: Rs {amount.Value:N2} owed on {date.Value:dd/MM/yyyy}"));
        return Map(await _ledger.AddAsync(entry, audit, ct));
    }

    /// <summary>Reverses an entry, giving the reason for it.</summary>
    public async Task<LedgerResult> ReverseAsync(long entryId, string? reason, CancellationToken ct = default)
    {
        var refusal = WhyReadOnly;
        if (refusal is not null)
        {
            return new LedgerResult.Refused(refusal);
        }
        // A null result from OneLine is refused as a missing reason, and anything over 200
        // characters as too long.
        var clean = SupplierLedgerRules.OneLine(reason);
        if (clean is null || clean.Length > 200)
        {
            return new LedgerResult.Refused(clean is null
                ? "Say why it is being reversed"
                : SupplierLedgerRules.TooLong(200));
        }
        // The audit uses supplier id 0 because the entry's supplier isn't looked up here. The
        // store is given the cashier, the counter and today's date for the reversal.
        return Map(await _ledger.ReverseAsync(entryId, clean, _session.CashierName, _counter.CounterId, Today,
            Audit(0, "reversed", "Reversed: " + clean), ct));
    }

    /// <summary>
    /// Prints a supplier's statement on this counter's printer. Returns null when it
    /// printed, otherwise the reason it did not.
    /// </summary>
    public async Task<string?> PrintStatementAsync(Statement statement, CancellationToken ct = default)
    {
        // Only ownership is checked here, not the licence, and the wording matches what
        // WhyReadOnly gives a non-owner.
        if (!CanSee)
        {
            return "Only an owner can see or record money owed to suppliers.";
        }
        if (_printer is null)
        {
            return "No receipt printer is set up for this counter.";
        }
        try
        {
            // The printer calls back with header and mm to build the text, and the clock time for
            // the statement is read when that callback runs.
            await _printer.PrintDocumentAsync("Statement " + statement.SupplierCode,
                (header, mm) => SupplierLedgerRules.PrintText(header, statement, _clock.Now, mm), "BALANCE OWED", ct);
            return null;
        }
        catch (ReceiptPrinterException e)
        {
            // Only a ReceiptPrinterException becomes a returned message. Any other exception
            // propagates to the caller.
            return e.Message;
        }
    }

    /// <summary>
    /// Stamps every new entry with the session's cashier, this counter and the clock's UTC time.
    /// Callers set the kind-specific fields afterwards.
    /// </summary>
    private SupplierLedgerEntry Entry(Guid key, int supplierId, LedgerKind kind, decimal amount, DateOnly date)
        => new()
        {
            ClientKey = key,
            SupplierId = supplierId,
            Kind = kind,
            Amount = amount,
            EntryDate = date,
            CreatedBy = _session.CashierName,
            CounterId = _counter.CounterId,
            CreatedAtUtc = _clock.Now.UtcDateTime,
        };

    /// <summary>
    /// The summary is cut to its first 1000 characters. EntityId is the supplier id in invariant
    /// form, or 0 for reversals.
    /// </summary>
    private AuditEvent Audit(int supplierId, string action, string summary)
        => new()
        {
            Entity = "supplier_ledger",
            EntityId = supplierId.ToString(CultureInfo.InvariantCulture),
            Action = action,
            Summary = summary.Length <= 1000 ? summary : summary[..1000],
            UserName = _session.CashierName,
            CounterId = _counter.CounterId,
            CreatedAtUtc = _clock.Now.UtcDateTime,
        };

    /// <summary>
    /// Done becomes Saved with the stored entry and Refused keeps its message. Any other outcome
    /// throws InvalidOperationException.
    /// </summary>
    private static LedgerResult Map(LedgerOutcome outcome) => outcome switch
    {
        LedgerOutcome.Done d => new LedgerResult.Saved(d.Entry),
        LedgerOutcome.Refused { Message: var m } => new LedgerResult.Refused(m),
        _ => throw new InvalidOperationException(),
    };
}
