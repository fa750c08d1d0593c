/*
 * Serves the till's sales: a preview of the next bill number, completing a sale, and the frequent
 * products.
 */
namespace Pos.Core.Sales;

public interface IBilling
{
    /// <summary>The number the next sale would print, without using it up — a screen label only.</summary>
    Task<string> PeekNextBillNoAsync(CancellationToken ct = default);
    /// <summary>
    /// Turns the cashier's draft into a finished sale and reports the result.
    /// </summary>
    Task<CompleteSaleResult> CompleteAsync(SaleDraft draft, CancellationToken ct = default);
    /// <summary>The till's frequent list — the ids of the most-sold products.</summary>
    Task<IReadOnlyList<int>> FrequentAsync(int take, CancellationToken ct = default);
}
