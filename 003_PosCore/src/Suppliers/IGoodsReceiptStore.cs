/*
 * Declares the storage contract for supplier goods receipts, plus the closed result types that
 * pre-posting checks and store writes return. Callers read receipts and product data through the
 * interface, save, post, delete or reverse a receipt, and then match on the ReceiptCheck or
 * ReceiptOutcome case they get back. The PostAsync overload without a payment forwards to the full
 * one with paidNow set to null.
 */
namespace Pos.Core.Suppliers;

using Pos.Core.Audit;

/// <summary>
/// A goods receipt's storage port.
/// </summary>
public interface IGoodsReceiptStore
{
    /// <summary>The archive of goods receipts.</summary>
    Task<IReadOnlyList<ReceiptListItem>> ListAsync(CancellationToken ct = default);

    /// <summary>One receipt with its rows, or null where it does not exist.</summary>
    Task<ReceiptDetail?> GetAsync(long id, CancellationToken ct = default);

    /// <summary>The products remembered for the supplier.</summary>
    Task<IReadOnlyList<SupplierProduct>> RememberedAsync(int supplierId, CancellationToken ct = default);

    /// <summary>The products from the given set whose stock is tracked.</summary>
    Task<IReadOnlySet<int>> TrackedAsync(IReadOnlyCollection<int> productIds, CancellationToken ct = default);

    /// <summary>The cost of each product, null where none is known.</summary>
    Task<IReadOnlyDictionary<int, decimal?>> ProductCostsAsync(IReadOnlyCollection<int> productIds, CancellationToken ct = default);

    /// <summary>A goods receipt for this supplier and invoice number, other than
    /// the one with the given key.</summary>
    Task<(string Number, DateTime Received)?> FindInvoiceAsync(int supplierId, string invoiceNo, Guid exceptKey, CancellationToken ct = default);

    /// <summary>Saves the draft.</summary>
    Task<ReceiptOutcome> SaveDraftAsync(GoodsReceipt draft, CancellationToken ct = default);

    /// <summary>
    /// Posts the receipt. <paramref name="paidNow"/> is the payment method
    /// where the receipt is paid at once.
    /// </summary>
    Task<ReceiptOutcome> PostAsync(GoodsReceipt receipt, string supplierName,
        IReadOnlyCollection<int> updateCostFor, AuditEvent audit,
        PaymentMethod? paidNow, CancellationToken ct = default);

    /// <summary>
    /// Answers with a bool rather than a ReceiptOutcome, so this call brings back no message for
    /// the user.
    /// </summary>
    Task<bool> DeleteDraftAsync(long id, CancellationToken ct = default);
    /// <summary>
    /// The caller passes the time in as nowUtc, together with the reason, user, counter and audit
    /// event; a refusal comes back as ReceiptOutcome.Refused carrying a message for the user.
    /// </summary>
    Task<ReceiptOutcome> ReverseAsync(long id, string reason, string user, int counterId,
        DateTime nowUtc, AuditEvent audit, CancellationToken ct = default);

    /// <summary>Posts the receipt without an immediate payment.</summary>
    Task<ReceiptOutcome> PostAsync(GoodsReceipt receipt, string supplierName,
        IReadOnlyCollection<int> updateCostFor, AuditEvent audit,
        CancellationToken ct = default)
        => PostAsync(receipt, supplierName, updateCostFor, audit, null, ct);
}

/// <summary>The result of checking a draft before it gets posted.</summary>
public abstract record ReceiptCheck
{
    /// <summary>
    /// Because this constructor is private, only the nested records can derive, so Invalid, Refused
    /// and Ready are the only cases a switch must handle.
    /// </summary>
    private ReceiptCheck() { }

    /// <summary>
    /// Carries the ReceiptErrors found in the draft, whereas Refused carries a single message.
    /// </summary>
    public sealed record Invalid(ReceiptErrors Errors) : ReceiptCheck;

    /// <summary>The draft cannot be posted — <paramref name="Message"/> is what the user reads.</summary>
    public sealed record Refused(string Message) : ReceiptCheck;

    /// <summary>
    /// The draft may be posted; CostChanges lists the cost changes found, and DuplicateInvoice is
    /// nullable, so Ready comes with or without one.
    /// </summary>
    public sealed record Ready(IReadOnlyList<CostChange> CostChanges, string? DuplicateInvoice) : ReceiptCheck;
}

/// <summary>What saving or reversing a goods receipt came back with.</summary>
public abstract record ReceiptOutcome
{
    /// <summary>
    /// The private constructor closes the hierarchy in the same way, leaving Refused and Done as
    /// the only outcomes.
    /// </summary>
    private ReceiptOutcome() { }

    /// <summary>The store refused it — <paramref name="Message"/> is what the user reads.</summary>
    public sealed record Refused(string Message) : ReceiptOutcome;

    /// <summary>
    /// Carries the GoodsReceipt the store returned.
    /// </summary>
    public sealed record Done(GoodsReceipt Receipt) : ReceiptOutcome;
}
