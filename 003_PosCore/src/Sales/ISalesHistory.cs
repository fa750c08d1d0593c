/*
 * Serves the sales list, its totals, one sale's detail and reprinting, all filtered by the same
 * range and dates.
 */
namespace Pos.Core.Sales;

/// <summary>The sales list and the reprint port.</summary>
public interface ISalesHistory
{
    /// <summary>The sales in the chosen range; <paramref name="day"/> and <paramref name="to"/> bound a chosen
    /// period, and <paramref name="billSearch"/> narrows by bill number.</summary>
    Task<IReadOnlyList<SaleSummary>> ListAsync(SalesRange range, DateOnly? day, string? billSearch = null, CancellationToken ct = default, DateOnly? to = null);
    /// <summary>The period's figures — the numbers that go with the list.</summary>
    Task<SalesTotals> TotalsAsync(SalesRange range, DateOnly? day, DateOnly? to, CancellationToken ct = default);
    /// <summary>
    /// Returns one sale's full detail by id.
    /// </summary>
    Task<SaleDetail> GetAsync(long saleId, CancellationToken ct = default);
    /// <summary>
    /// Reprints a past sale and reports how it went.
    /// </summary>
    Task<ReprintResult> ReprintAsync(long saleId, CancellationToken ct = default);
}
