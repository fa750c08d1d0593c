/*
 * Persists returns of goods to a supplier, one atomic save per step. ReturnableAsync and
 * LastCostsAsync prepare a new return from a goods receipt. SaveDraftAsync stores a draft, while
 * SetAsideAsync and ReturnNowAsync take the stock out. HandOverAsync, DecideAsync and RejectAsync
 * carry a return toward closing, and ReverseReturnAsync and CancelAsync bring its stock back. Each
 * step that takes an AuditEvent writes it together with its change, and DeleteDraftAsync is the
 * only real removal.
 */
using Pos.Core.Audit;

namespace Pos.Core.Suppliers;

/// <summary>The returns file: the drafted sheet and its lines, the stock going out, and the eventual decision or
/// reversal, each one atomic.</summary>
public interface ISupplierReturnStore
{
    /// <summary>Every return newest-first.</summary>
    Task<IReadOnlyList<ReturnListItem>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the full detail of one return, or null when the id names none, just as
    /// ReturnableAsync does for an unknown receipt.
    /// </summary>
    Task<ReturnDetail?> GetAsync(long id, CancellationToken ct = default);

    /// <summary>The receipt's supplier and the lines still returnable. Null when the id names no receipt.</summary>
    Task<(int SupplierId, IReadOnlyList<ReturnableLine> Lines)?> ReturnableAsync(
        long receiptId, CancellationToken ct = default);

    /// <summary>Each product's most recent return cost to this supplier, in one round.</summary>
    Task<IReadOnlyDictionary<int, decimal>> LastCostsAsync(
        int supplierId, IReadOnlyCollection<int> productIds, CancellationToken ct = default);

    /// <summary>The validated draft saved as a Draft, atomically.</summary>
    Task<ReturnOutcome> SaveDraftAsync(SupplierReturn draft, CancellationToken ct = default);

    /// <summary>Stock set aside for the supplier in one atomic save — shelf gone, credit not yet in.</summary>
    Task<ReturnOutcome> SetAsideAsync(
        SupplierReturn ret, string supplierName, AuditEvent audit, CancellationToken ct = default);

    /// <summary>The ordinary return in one atomic save: stock out and the return saved.</summary>
    Task<ReturnOutcome> ReturnNowAsync(
        SupplierReturn ret, string supplierName, AuditEvent audit, CancellationToken ct = default);

    /// <summary>The reversal: stock back, the return marked Cancelled with its reason.</summary>
    Task<ReturnOutcome> ReverseReturnAsync(
        long id, string? reason, string user, int counterId, DateTime nowUtc,
        AuditEvent audit, CancellationToken ct = default);

    /// <summary>Removes a never-held draft for real. True when a row went.</summary>
    Task<bool> DeleteDraftAsync(long id, CancellationToken ct = default);

    /// <summary>Records the hand-over to the supplier, atomically with its audit row.</summary>
    Task<ReturnOutcome> HandOverAsync(
        long id, string collectedBy, string? supplierRef, string user, DateTime nowUtc,
        AuditEvent audit, CancellationToken ct = default);

    /// <summary>Records what the supplier decided, atomically with its audit row.</summary>
    Task<ReturnOutcome> DecideAsync(
        long id, SupplierDecision decision, decimal? amount, string? note,
        string user, DateTime nowUtc, AuditEvent audit, CancellationToken ct = default);

    /// <summary>A rejected return: back on the shelf or written off — and the return closes.</summary>
    Task<ReturnOutcome> RejectAsync(
        long id, RejectedOutcome? outcome, string? note, string user, int counterId,
        DateTime nowUtc, DateOnly today, AuditEvent audit, CancellationToken ct = default);

    /// <summary>Cancels a return, bringing any stock that went out back to the shelf.</summary>
    Task<ReturnOutcome> CancelAsync(
        long id, string? reason, string user, int counterId, DateTime nowUtc,
        AuditEvent audit, CancellationToken ct = default);
}
