/*
 * Supplier-return contract: the read methods list returns and suppliers, fetch one return by id,
 * and find a receipt's returnable lines and last costs. The action methods report a
 * SupplierReturnResult. WhyReadOnly gives a reason when actions are unavailable. DeleteDraftAsync
 * reports only a bool, and PrintNoteAsync returns a nullable string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pos.Core.Suppliers;

/// <summary>
/// Returns to a supplier from the supplier card: vouchers, set-aside stock,
/// the supplier decision (repaired / replace / refund-cash / credit / reject)
/// and the reversal cascade.
/// </summary>
public interface ISupplierReturns
{
    /// <summary>Why we cannot act; null when every action is available.</summary>
    string? WhyReadOnly { get; }

    // ===== Reads =====
    Task<IReadOnlyList<ReturnListItem>> ListAsync(CancellationToken ct = default);
    Task<ReturnDetail?> GetAsync(long id, CancellationToken ct = default);
    Task<IReadOnlyList<SupplierListItem>> SuppliersAsync(CancellationToken ct = default);

    /// <summary>The supplier a posted receipt came from plus its returnable
    /// lines; null when the receipt does not qualify (unposted, or a PO).</summary>
    Task<(int SupplierId, IReadOnlyList<ReturnableLine> Lines)?> ReturnableAsync(
        long receiptId, CancellationToken ct = default);

    /// <summary>Last supplier cost per product (read-only suggestion).</summary>
    Task<IReadOnlyDictionary<int, decimal>> LastCostsAsync(
        int supplierId, IReadOnlyCollection<int> productIds,
        CancellationToken ct = default);

    // ===== Actions =====
    Task<SupplierReturnResult> SaveDraftAsync(ReturnDraft draft,
        CancellationToken ct = default);
    /// <summary>
    /// Takes a whole draft rather than an id, like SaveDraftAsync, so a return need not be saved
    /// first.
    /// </summary>
    Task<SupplierReturnResult> SetAsideAsync(ReturnDraft draft,
        CancellationToken ct = default);
    /// <summary>
    /// printSlip defaults to false, so no slip is requested unless the caller asks.
    /// </summary>
    Task<SupplierReturnResult> ReturnNowAsync(ReturnDraft draft,
        bool printSlip = false, CancellationToken ct = default);
    /// <summary>
    /// Takes a reason string along with the return id.
    /// </summary>
    Task<SupplierReturnResult> ReverseAsync(long id, string reason,
        CancellationToken ct = default);
    /// <summary>
    /// Success or failure comes back as a bool, with no Invalid errors or Refused message.
    /// </summary>
    Task<bool> DeleteDraftAsync(long id, CancellationToken ct = default);
    Task<SupplierReturnResult> HandOverAsync(long id, string collectedBy,
        string supplierRef, CancellationToken ct = default);
    /// <summary>
    /// The amount arrives as unparsed text, so parsing it falls to the implementation.
    /// </summary>
    Task<SupplierReturnResult> DecideAsync(long id, SupplierDecision decision,
        string amountText, string note, CancellationToken ct = default);
    /// <summary>
    /// The outcome is nullable, so a rejection may carry no RejectedOutcome.
    /// </summary>
    Task<SupplierReturnResult> RejectAsync(long id, RejectedOutcome? outcome,
        string note, CancellationToken ct = default);
    /// <summary>
    /// Takes a reason string along with the return id.
    /// </summary>
    Task<SupplierReturnResult> CancelAsync(long id, string reason,
        CancellationToken ct = default);
    /// <summary>
    /// The result is a nullable string rather than a SupplierReturnResult.
    /// </summary>
    Task<string?> PrintNoteAsync(long id, CancellationToken ct = default);

    /// <summary>The most recent printing problem end to end.
    /// Null = silent (no printer configured).</summary>
    string? LastPrintProblem => null;
}
