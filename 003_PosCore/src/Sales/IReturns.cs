/*
 * Handles customer returns in three steps. LoadAsync reads the sale, Preview builds the draft and
 * its validation text, and RefundAsync saves it, all using the same context.
 */
namespace Pos.Core.Sales;

public interface IReturns
{
    /// <summary>Reads only — a sale that cannot return loads with an empty Items list.</summary>
    Task<ReturnContext> LoadAsync(long saleId, CancellationToken ct = default);
    /// <summary>The card — the same build the save uses, so the card and the saved sums cannot disagree.</summary>
    (NewReturn? priced, string? problem) Preview(ReturnContext context, ReturnRequest request);
    /// <summary>Preview + save + (optional) cash line + audit rows.</summary>
    Task<ReturnResult> RefundAsync(ReturnContext context, ReturnRequest request, bool printReceipt, CancellationToken ct = default);
}
