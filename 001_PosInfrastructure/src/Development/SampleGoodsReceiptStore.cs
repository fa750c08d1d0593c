/*
 * Keeps goods receipts entirely in memory: a seeded history of posted, reversed and draft
 * receipts, a per-supplier memory of pack size and last cost, and an audit list. Drafts are
 * matched by ClientKey, so saving or posting the same client receipt again replaces the draft in
 * place instead of adding a second one. Posting numbers the receipt, updates the remembered packs
 * and records the audit event. PostCalls, LastPaidNow and UpdatedCosts expose what the last calls
 * asked for.
 */
using System.Globalization;
using Pos.Core.Audit;
using Pos.Core.Inventory;
using Pos.Core.Suppliers;
using Pos.Infrastructure.Persistence;

namespace Pos.Infrastructure.Development;

/// <summary>
/// In-memory goods-receipt store.
/// <para>The in-app browser-preview cannot reach the server, so this store gives the preview its own
/// supplier history, its own remembered packs, its own posting and reversal - the same contract as
/// <c>ApiGoodsReceiptStore</c>, with memory on the other side of the interface instead of a server.
/// The supplier list itself still comes from the supplier store; only the receipt side runs on its own.</para>
/// </summary>
public sealed class SampleGoodsReceiptStore : IGoodsReceiptStore
{
    private readonly ISupplierStore _suppliers;
    /// <summary>
    /// Receipts stay in insertion order here, and ListAsync sorts them when it reads them.
    /// </summary>
    private readonly List<GoodsReceipt> _receipts = [];
    /// <summary>
    /// Keyed by supplier and product, so a later post of the same product from the same supplier
    /// overwrites the earlier pack and cost.
    /// </summary>
    private readonly Dictionary<(int SupplierId, int ProductId), SupplierProduct> _remembered = [];
    private long _nextId = 1;
    /// <summary>
    /// Starts at 4, so the first receipt posted here takes sequence 4 and each later post takes the
    /// next number.
    /// </summary>
    private long _nextSeq = 4;

    /// <summary>Every change the store recorded, in order.</summary>
    public IReadOnlyList<AuditEvent> Audit => _audit;
    private readonly List<AuditEvent> _audit = [];

    public SampleGoodsReceiptStore(ISupplierStore suppliers, bool empty = false)
    {
        _suppliers = suppliers;
        if (empty) return;

        var bread = Product(2);
        var milk = Product(1);
        var lays = Product(5);
        var pepsi = Product(4);

        // Line derives the stock and amount, so Lay's is 4 packs of 24 plus 6 bonus, 102 units at
        // 4 × 1990 = 7960.
        Add(Posted("G02-000003", 1, "AMT-4512", new DateTime(2026, 11, 11, 6, 20, 0, DateTimeKind.Utc), "Sara Malik",
            Line(lays.Id, lays.Name, 4, 24, 1990, bonus: 6), Line(pepsi.Id, pepsi.Name, 3, 6, 1020)));
        // The milk line is 5 × 12 − 2 rejected, 58 units.
        Add(Posted("G02-000002", 2, "PD-2291", new DateTime(2026, 11, 10, 4, 5, 0, DateTimeKind.Utc), "Omar Farooq",
            Line(milk.Id, milk.Name, 5, 12, 4020, rejected: 2)));

        // Reversed - so the owner sees why a supplier's history has a hole in it.
        var reversed = Posted("G01-000001", 4, "SS-118", new DateTime(2026, 11, 8, 9, 40, 0, DateTimeKind.Utc), "Sara Malik",
            Line(bread.Id, bread.Name, 30, 1, 186));
        reversed.Status = ReceiptStatus.Reversed; reversed.ReversedBy = "Sara Malik";
        reversed.ReversedAtUtc = new DateTime(2026, 11, 8, 10, 2, 0, DateTimeKind.Utc);
        reversed.ReverseReason = "Wrong supplier chosen";
        Add(reversed);

        // A draft in progress - the unfinished-work banner.
        var draft = Posted(null!, 3, "KBA-77", new DateTime(2026, 11, 11, 8, 55, 0, DateTimeKind.Utc),
            "Omar Farooq", Line(lays.Id, lays.Name, 2, 24, 1990));
        draft.Status = ReceiptStatus.Draft; draft.PostedBy = null; draft.PostedAtUtc = null;
        Add(draft);

        // Memory the API would report too: the packs this supplier actually sent you.
        Remember(1, lays.Id, 24, 1990); Remember(1, pepsi.Id, 6, 1020); Remember(2, milk.Id, 12, 4020);
    }

    /// <summary>How many times <see cref="PostAsync"/> was called.</summary>
    public int PostCalls { get; private set; }

    /// <summary>
    /// The products whose cost the last posted receipt asked to update.
    /// </summary>
    public IReadOnlyCollection<int> UpdatedCosts { get; private set; } = [];

    /// <summary>
    /// Product ids are 1-based positions in DevelopmentSeed.Products, and an id outside that range
    /// throws.
    /// </summary>
    private static (int Id, string Name) Product(int id) => (id, DevelopmentSeed.Products[id - 1].Name);

    /// <summary>
    /// Amount counts only paid packs, qty × cost, while StockQty adds bonus units and subtracts
    /// rejected ones.
    /// </summary>
    private static GoodsReceiptLine Line(int productId, string name, int qty, int pack, decimal cost,
        int bonus = 0, int rejected = 0)
        => new() { ProductId = productId, NameSnapshot = name, Qty = qty, PackSize = pack, Cost = cost,
            Bonus = bonus, Rejected = rejected, Amount = qty * cost, StockQty = qty * pack + bonus - rejected };

    /// <summary>
    /// Lines are numbered from 1 in the order given, changing the line objects themselves.
    /// CounterId is 1 only when the number starts with G01, and 2 otherwise.
    /// </summary>
    private GoodsReceipt Posted(string? number, int supplierId, string? invoice, DateTime atUtc, string by, params GoodsReceiptLine[] lines)
        => new()
        {
            ClientKey = Guid.NewGuid(), ReceiptNo = number!, SupplierId = supplierId, InvoiceNo = invoice,
            InvoiceDate = DateOnly.FromDateTime(atUtc), Status = ReceiptStatus.Posted,
            Total = lines.Sum(l => l.Amount), CounterId = number?.StartsWith("G01", StringComparison.Ordinal) == true ? 1 : 2,
            CreatedBy = by, CreatedAtUtc = atUtc, PostedBy = by, PostedAtUtc = atUtc,
            Lines = lines.Select((l, i) => { l.LineNo = i + 1; return l; }).ToList(),
        };

    private void Add(GoodsReceipt r) { r.Id = _nextId++; _receipts.Add(r); }

    private void Remember(int supplierId, int productId, int pack, decimal cost)
        => _remembered[(supplierId, productId)] = new SupplierProduct
        { SupplierId = supplierId, ProductId = productId, PackSize = pack, LastCost = cost };

    /// <summary>
    /// When the supplier store returns null, the name falls back to the word Supplier.
    /// </summary>
    private async Task<string> SupplierName(int id)
        => (await _suppliers.GetAsync(id))?.Name ?? "Supplier";

    /// <summary>
    /// Supplier names are looked up one receipt at a time. Rows are sorted newest first by posted
    /// time, or by creation time for drafts.
    /// </summary>
    public async Task<IReadOnlyList<ReceiptListItem>> ListAsync(CancellationToken ct = default)
    {
        var rows = new List<ReceiptListItem>();
        foreach (var r in _receipts)
            rows.Add(new ReceiptListItem(r.Id, r.ReceiptNo, r.Status, await SupplierName(r.SupplierId),
                r.InvoiceNo, r.PostedAtUtc ?? r.CreatedAtUtc, r.Lines.Count,
                r.Lines.Sum(l => l.StockQty), r.Total, r.PostedBy ?? r.CreatedBy));
        return rows.OrderByDescending(r => r.AtUtc).ToList();
    }

    public async Task<ReceiptDetail?> GetAsync(long id, CancellationToken ct = default)
    {
        var r = _receipts.FirstOrDefault(b => b.Id == id);
        // Any counter id other than 1 is labelled Counter 02.
        return r is null ? null : new ReceiptDetail(r, await SupplierName(r.SupplierId),
            r.CounterId == 1 ? "Counter 01" : "Counter 02");
    }

    public Task<IReadOnlyList<SupplierProduct>> RememberedAsync(int supplierId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<SupplierProduct>>(
            _remembered.Values.Where(p => p.SupplierId == supplierId).ToList());

    /// <summary>
    /// A product counts as tracked when its seed category is Dairy or Bakery.
    /// </summary>
    public Task<IReadOnlySet<int>> TrackedAsync(IReadOnlyCollection<int> productIds, CancellationToken ct = default)
        => Task.FromResult<IReadOnlySet<int>>(productIds.Where(id =>
            DevelopmentSeed.Products[id - 1].Category is "Dairy" or "Bakery").ToHashSet());

    /// <summary>
    /// ToDictionary throws if productIds contains the same id twice.
    /// </summary>
    public Task<IReadOnlyDictionary<int, decimal?>> ProductCostsAsync(IReadOnlyCollection<int> productIds, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyDictionary<int, decimal?>>(
            productIds.ToDictionary(id => id, id => DevelopmentSeed.Products[id - 1].Cost));

    public async Task<(string Number, DateTime Received)?> FindInvoiceAsync(int supplierId,
        string invoiceNo, Guid exceptKey, CancellationToken ct = default)
    {
        await Task.CompletedTask;
        // Only posted receipts from the same supplier are compared, so drafts and reversed
        // receipts never block an invoice number. The receipt with exceptKey is skipped so a
        // receipt does not match itself. The incoming number is trimmed and compared
        // case-insensitively.
        var duplicate = _receipts.FirstOrDefault(r => r.SupplierId == supplierId && r.Status == ReceiptStatus.Posted
            && r.ClientKey != exceptKey
            && string.Equals(r.InvoiceNo, invoiceNo.Trim(), StringComparison.OrdinalIgnoreCase));
        return duplicate is null ? null : (duplicate.ReceiptNo, duplicate.PostedAtUtc!.Value);
    }

    public Task<ReceiptOutcome> SaveDraftAsync(GoodsReceipt draft, CancellationToken ct = default)
    {
        var existing = _receipts.FirstOrDefault(r => r.ClientKey == draft.ClientKey);
        // A ClientKey already posted or reversed is refused, so a saved receipt cannot be turned
        // back into a draft.
        if (existing is not null && existing.Status != ReceiptStatus.Draft)
            return Task.FromResult<ReceiptOutcome>(new ReceiptOutcome.Refused(
                $"This receipt was already saved as {existing.ReceiptNo}."));
        // Replacing a draft keeps its Id but moves it to the end of the list.
        if (existing is not null) { _receipts.Remove(existing); draft.Id = existing.Id; _receipts.Add(draft); } else Add(draft);
        return Task.FromResult<ReceiptOutcome>(new ReceiptOutcome.Done(draft));
    }

    /// <inheritdoc/>
    public PaymentMethod? LastPaidNow { get; private set; }

    public Task<ReceiptOutcome> PostAsync(GoodsReceipt receipt, string supplierName,
        IReadOnlyCollection<int> updateCostFor, AuditEvent audit, PaymentMethod? paidNow,
        CancellationToken ct = default)
    {
        // These counters are updated before the retry check, so a repeated post is still counted
        // and its payment recorded.
        LastPaidNow = paidNow;
        PostCalls++;
        var existing = _receipts.FirstOrDefault(r => r.ClientKey == receipt.ClientKey);
        // A repeat post returns the stored receipt without renumbering it, changing remembered
        // packs or adding audit.
        if (existing is not null && existing.Status != ReceiptStatus.Draft)
            return Task.FromResult<ReceiptOutcome>(new ReceiptOutcome.Done(existing));   // a retry after a lost response
        if (existing is not null) { _receipts.Remove(existing); receipt.Id = existing.Id; _receipts.Add(receipt); } else Add(receipt);
        receipt.Status = ReceiptStatus.Posted;
        // Posted receipts are always numbered for counter 2, whatever CounterId the receipt
        // carries.
        receipt.ReceiptNo = GoodsReceiptRules.FormatNumber(2, _nextSeq++);

        // Remember the pack and cost this supplier sent for each product.
        foreach (var line in receipt.Lines)
            Remember(receipt.SupplierId, line.ProductId, line.PackSize, line.Cost);

        // This must follow Add, because Add assigns the Id that the audit event points at.
        audit.EntityId = receipt.Id.ToString(CultureInfo.InvariantCulture);
        _audit.Add(audit);
        // The list is replaced rather than merged, so it reflects only this post.
        UpdatedCosts = updateCostFor;
        return Task.FromResult<ReceiptOutcome>(new ReceiptOutcome.Done(receipt));
    }

    public Task<bool> DeleteDraftAsync(long id, CancellationToken ct = default)
        => Task.FromResult(_receipts.RemoveAll(r => r.Id == id && r.Status == ReceiptStatus.Draft) > 0);

    public Task<ReceiptOutcome> ReverseAsync(long id, string reason, string user, int counterId,
        DateTime nowUtc, AuditEvent audit, CancellationToken ct = default)
    {
        var r = _receipts.FirstOrDefault(x => x.Id == id);
        // Only posted receipts can be reversed, so reversing twice is refused.
        if (r is null || r.Status != ReceiptStatus.Posted)
            return Task.FromResult<ReceiptOutcome>(new ReceiptOutcome.Refused("Only a saved receipt can be reversed."));
        // The receipt stays in the list with the reversal details, which leaves the hole in the
        // supplier's history.
        r.Status = ReceiptStatus.Reversed; r.ReversedBy = user; r.ReversedAtUtc = nowUtc; r.ReverseReason = reason;
        _audit.Add(audit);
        return Task.FromResult<ReceiptOutcome>(new ReceiptOutcome.Done(r));
    }
}
