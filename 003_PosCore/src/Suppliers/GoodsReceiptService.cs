/*
 * Goods receipts from suppliers are checked, saved as drafts, posted and reversed here, with reads
 * passed straight to the stores. Every write first asks WhyReadOnly, which turns the licence state
 * into a refusal message, and then calls ValidateAsync, which loads the supplier and the tracked
 * products before handing the draft to GoodsReceiptRules.Validate. CheckAsync is a dry run that
 * reports cost changes and a repeated invoice without saving. PostAsync builds an audit summary
 * and hands the receipt, the chosen cost updates and any payment to the store in one call. Each
 * store outcome, Done or Refused, is mapped to a ReceiptResult.
 */
using System.Globalization;
using Pos.Core.Abstractions;
using Pos.Core.Audit;
using Pos.Core.Inventory;
using Pos.Core.Licensing;

namespace Pos.Core.Suppliers;

/// <summary>
/// Books goods as they arrive from a supplier: checks, saves, posts and
/// reverses goods receipts.
/// </summary>
public sealed class GoodsReceiptService : IGoodsReceipts
{
    private readonly IGoodsReceiptStore store;
    private readonly ISupplierStore suppliers;
    private readonly ISessionContext session;
    private readonly ICounterIdentity counter;
    private readonly IClock clock;
    private readonly ILicenceGate _licence;

    public GoodsReceiptService(
        IGoodsReceiptStore store,
        ISupplierStore suppliers,
        ISessionContext session,
        ICounterIdentity counter,
        IClock clock,
        ILicenceGate? licence = null)
    {
        this.store = store;
        this.suppliers = suppliers;
        this.session = session;
        this.counter = counter;
        this.clock = clock;
        // When no gate is passed, the shared OpenLicenceGate.Instance is used, so WhyReadOnly can
        // call the field without a null check.
        _licence = licence ?? OpenLicenceGate.Instance;
    }

    // ------------------------------------------------------------- permission

    /// <summary>Recording a payment against a receipt is an owner's act.</summary>
    public bool CanPayNow => session.IsOwner && WhyReadOnly is null;

    /// <inheritdoc />
    public string? WhyReadOnly
    {
        // The write check comes first, so a read-only licence reports its own message even if the
        // plan also lacks suppliers. A null result means writes are allowed, and every write
        // method tests for it.
        get
        {
            if (!_licence.CanWrite) return "The licence is read-only, so goods can't be received or reversed.";
            if (!_licence.Has("suppliers"))
                return "Suppliers isn't part of this shop's plan, so suppliers can't be added or changed. Contact us to add it.";
            return null;
        }
    }

    // -------------------------------------------------------------- reading

    public Task<IReadOnlyList<ReceiptListItem>> ListAsync(CancellationToken ct = default)
        => store.ListAsync(ct);

    public Task<ReceiptDetail?> GetAsync(long id, CancellationToken ct = default)
        => store.GetAsync(id, ct);

    /// <summary>
    /// The full list is loaded and then filtered, so inactive suppliers are never offered for a new
    /// receipt.
    /// </summary>
    public async Task<IReadOnlyList<SupplierListItem>> SuppliersAsync(CancellationToken ct = default)
        => (await suppliers.ListAsync(ct)).Where(s => s.IsActive).Select(SupplierListItem.From).ToList();

    public Task<IReadOnlyList<SupplierProduct>> RememberedAsync(int supplierId, CancellationToken ct = default)
        => store.RememberedAsync(supplierId, ct);

    // --------------------------------------------------------------- saving

    /// <inheritdoc />
    public async Task<ReceiptCheck> CheckAsync(ReceiptDraft draft, CancellationToken ct = default)
    {
        // Refusing before validation means a read-only shop never reaches the stores.
        if (WhyReadOnly is { } refused) return new ReceiptCheck.Refused(refused);
        var (valid, supplier, errors) = await ValidateAsync(draft, ct);
        if (valid is null) return new ReceiptCheck.Invalid(errors);

        // Each product is looked up once, however many lines carry it.
        var costs = await store.ProductCostsAsync([.. valid.Lines.Select(l => l.ProductId).Distinct()], ct);
        // When a product appears on several lines, only its last line counts. For example, if the
        // stored cost is 10 and CostPerPiece gives 12, the change 10→12 is reported. A result of
        // 0, or one equal to the stored cost, is dropped. A product missing from the costs
        // compares against the default value.
        var changes = valid.Lines
            .GroupBy(l => l.ProductId)
            .Select(g => g.Last())   // book the price as typed last
            .Select(l => new CostChange(l.ProductId, l.NameSnapshot,
                costs.GetValueOrDefault(l.ProductId),
                GoodsReceiptRules.CostPerPiece(l.Cost, l.PackSize)))
            .Where(c => c.Current != c.New && c.New > 0)
            .ToList();

        string? duplicate = null;
        // The duplicate lookup runs only when an invoice number is present. It uses the supplier,
        // the invoice number and draft.ClientKey. The supplier! relies on a valid draft coming
        // back with its supplier loaded.
        if (valid.InvoiceNo is { } invoice
            && await store.FindInvoiceAsync(valid.SupplierId, invoice, draft.ClientKey, ct) is { } earlier)
        {
            duplicate = GoodsReceiptRules.DuplicateInvoiceWarning(supplier!.Name, invoice, earlier.Item1, earlier.Item2);
        }

        // Ready is returned even with warnings, because cost changes and a repeated invoice don't
        // block posting.
        return new ReceiptCheck.Ready(changes, duplicate);
    }

    /// <inheritdoc />
    public async Task<ReceiptResult> SaveDraftAsync(ReceiptDraft draft, CancellationToken ct = default)
    {
        if (WhyReadOnly is { } refused) return new ReceiptResult.Refused(refused);

        // Drafts pass requireExpiry: false, so a receipt can be saved before its expiry dates are
        // filled in.
        var (receipt, _, errors) = await ValidateAsync(draft, ct, requireExpiry: false);
        if (receipt is null) return new ReceiptResult.Invalid(errors);

        receipt.CreatedAtUtc = clock.Now.UtcDateTime;
        // Only Done and Refused are expected from the store; any other outcome throws.
        return await store.SaveDraftAsync(receipt, ct) switch
        {
            ReceiptOutcome.Done d => new ReceiptResult.Saved(d.Receipt),
            ReceiptOutcome.Refused r => new ReceiptResult.Refused(r.Message),
            _ => throw new InvalidOperationException(),
        };
    }

    /// <inheritdoc />
    public async Task<ReceiptResult> PostAsync(
        ReceiptDraft draft, IReadOnlyCollection<int> updateCostFor, CancellationToken ct = default)
    {
        if (WhyReadOnly is { } readOnly) return new ReceiptResult.Refused(readOnly);

        // Paying at the till is an owner's act, the same as taking one later.
        if (draft.PaidNow is not null && !session.IsOwner)
        {
            // This owner check comes after the licence check but before validation, so nothing is
            // loaded for a refused payment.
            return new ReceiptResult.Refused(
                "Only an owner can record a payment. Save the receipt without \"Paid now\".");
        }

        var (receipt, supplier, errors) = await ValidateAsync(draft, ct);
        if (receipt is null) return new ReceiptResult.Invalid(errors);

        // One timestamp is shared by the created time, the posted time and the audit event, so all
        // three match.
        var now = clock.Now.UtcDateTime;
        receipt.CreatedAtUtc = now;
        receipt.PostedBy = session.CashierName;
        receipt.PostedAtUtc = now;

        var units = receipt.Lines.Sum(l => l.StockQty);
        // For example, supplier X with invoice 55, two lines of 12 and 3 pieces, a total of 1500
        // and two cost updates gives "From X, invoice 55: 2 items, 15 into stock, Rs 1,500.00;
        // cost updated for 2 products". The invariant culture keeps the separators fixed.
        var summary = $"From {supplier!.Name}{(receipt.InvoiceNo is null ? string.Empty : ", invoice " + receipt.InvoiceNo)}: "
            + $"{receipt.Lines.Count} {(receipt.Lines.Count == 1 ? "item" : "items")}, "
            + $"{units.ToString("N0", CultureInfo.InvariantCulture)} into stock, Rs {receipt.Total.ToString("N2", CultureInfo.InvariantCulture)}"
            + (updateCostFor.Count > 0 ? $"; cost updated for {updateCostFor.Count} {(updateCostFor.Count == 1 ? "product" : "products")}" : string.Empty)
            + (draft.PaidNow is { } method ? $"; paid now by {SupplierLedgerRules.MethodText(method)}" : string.Empty);

        return await store.PostAsync(receipt, supplier.Name, updateCostFor, Audit("received", summary, now), draft.PaidNow, ct) switch
        {
            ReceiptOutcome.Done d => new ReceiptResult.Saved(d.Receipt),
            ReceiptOutcome.Refused r => new ReceiptResult.Refused(r.Message),
            _ => throw new InvalidOperationException(),
        };
    }

    /// <summary>
    /// When the shop is read-only, false is returned without calling the store, the same answer as
    /// a delete that did nothing.
    /// </summary>
    public Task<bool> DeleteDraftAsync(long id, CancellationToken ct = default)
        => WhyReadOnly is null ? store.DeleteDraftAsync(id, ct) : Task.FromResult(false);

    /// <inheritdoc />
    public async Task<ReceiptResult> ReverseAsync(long id, string reason, CancellationToken ct = default)
    {
        if (WhyReadOnly is { } refused) return new ReceiptResult.Refused(refused);
        // A null reason becomes empty, and splitting on a null separator array splits on
        // whitespace. So "  broken   seal " becomes "broken seal". The 1–200 length is checked
        // after this collapsing.
        var trimmed = string.Join(' ', (reason ?? string.Empty).Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries));
        if (trimmed.Length is 0 or > GoodsReceiptRules.MaxReason)
            return new ReceiptResult.Refused(trimmed.Length is 0
                ? "Say why the receipt is being reversed"
                : GoodsReceiptRules.TooLong(GoodsReceiptRules.MaxReason));

        var now = clock.Now.UtcDateTime;
        // The reason is stored with the cashier, the counter and the time. The audit summary
        // prefixes it with "Reversed: ".
        return await store.ReverseAsync(id, trimmed, session.CashierName, counter.CounterId, now,
            Audit("reversed", "Reversed: " + trimmed, now), ct) switch
        {
            ReceiptOutcome.Done d => new ReceiptResult.Saved(d.Receipt),
            ReceiptOutcome.Refused r => new ReceiptResult.Refused(r.Message),
            _ => throw new InvalidOperationException(),
        };
    }

    /// <summary>
    /// An invalid draft comes back with a null receipt and its errors. The supplier is returned as
    /// well so callers can use its name.
    /// </summary>
    private async Task<(GoodsReceipt? Receipt, Supplier? Supplier, ReceiptErrors Errors)> ValidateAsync(
        ReceiptDraft draft, CancellationToken ct, bool requireExpiry = true)
    {
        // With no SupplierId, the lookup is skipped and Validate receives a null supplier.
        var supplier = draft.SupplierId is { } supplierId ? await suppliers.GetAsync(supplierId, ct) : null;
        // Today's date comes from the clock's own offset time, not from the UTC value used for the
        // stamps.
        var today = DateOnly.FromDateTime(clock.Now.DateTime);
        // Tracked status is loaded once for the distinct products and passed to Validate with the
        // expiry flag.
        var tracked = await store.TrackedAsync([.. draft.Lines.Select(l => l.ProductId).Distinct()], ct);
        var (receipt, errors) = GoodsReceiptRules.Validate(draft, today, supplier, session.CashierName, counter.CounterId, tracked, requireExpiry);
        return (receipt, supplier, errors);
    }

    /// <summary>
    /// EntityId is always empty here, and a summary longer than 1000 characters is cut to its first
    /// 1000.
    /// </summary>
    private AuditEvent Audit(string action, string summary, DateTime now) => new()
    {
        Entity = "goods_receipt", EntityId = string.Empty,
        Action = action, Summary = summary.Length > 1000 ? summary[..1000] : summary,
        UserName = session.CashierName, CounterId = counter.CounterId, CreatedAtUtc = now,
    };
}
