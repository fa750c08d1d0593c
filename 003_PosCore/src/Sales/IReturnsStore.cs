namespace Pos.Core.Sales;

/// <summary>The persistence side of returns. Pos.Core defines it; Pos.Data implements it.</summary>
public interface IReturnsStore
{
    /// <summary>Everything sold minus everything already returned, and the sale's own names.</summary>
    Task<ReturnContext> LoadAsync(long saleId, CancellationToken ct = default);
    /// <summary>The save. Re-checks the remaining quantity under the lock — the load screen's numbers may have
    /// gone stale while the cashier typed.</summary>
    Task<SaleReturn> SaveAsync(NewReturn ret, CancellationToken ct = default);
    /// <summary>The record of the return sheet going out — it leaves the figures alone.</summary>
    Task MarkReturnPrintedAsync(long returnId, DateTime printedAtUtc, CancellationToken ct = default);
}
