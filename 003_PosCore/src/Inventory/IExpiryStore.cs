/*
 * Supplies the raw data behind the expiry report: products and their batches in one load, plus the
 * warning window in days.
 */
namespace Pos.Core.Inventory;

public interface IExpiryStore
{
    /// <summary>Joins the three —
    /// stock_batches JOIN products JOIN product_packages(base)</summary>
    Task<(IReadOnlyList<ExpiryProduct> Products, IReadOnlyList<ExpiryBatch> Batches)> LoadAsync(CancellationToken ct = default);
    Task<int> WarnDaysAsync(CancellationToken ct = default);
}
