/*
 * Declares the async contract for goods receipts, where every call takes an optional cancellation
 * token. Save, post and reverse return a ReceiptResult, while deleting a draft reports only a
 * bool.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Pos.Core.Suppliers;

public interface IGoodsReceipts
{
    string? WhyReadOnly { get; }
    Task<IReadOnlyList<ReceiptListItem>> ListAsync(CancellationToken ct = default);
    Task<ReceiptDetail?>                GetAsync(long id,     CancellationToken ct = default);
    Task<IReadOnlyList<SupplierListItem>>  SuppliersAsync(CancellationToken ct = default);
    Task<IReadOnlyList<SupplierProduct>>   RememberedAsync(int supplierId, CancellationToken ct = default);
    Task<ReceiptCheck> CheckAsync(ReceiptDraft draft, CancellationToken ct = default);
    Task<ReceiptResult> SaveDraftAsync(ReceiptDraft draft, CancellationToken ct = default);
    Task<ReceiptResult> PostAsync(ReceiptDraft draft, IReadOnlyCollection<int> updateCostFor, CancellationToken ct = default);
    Task<bool> DeleteDraftAsync(long id, CancellationToken ct = default);
    Task<ReceiptResult> ReverseAsync(long id, string reason, CancellationToken ct = default);
    /// <summary>
    /// A default interface member, so any implementer that doesn't override it reports false.
    /// </summary>
    bool CanPayNow => false;
}
