/*
 * Applies stock changes and lists the movements since a given UTC moment.
 */
namespace Pos.Core.Inventory;

public interface IStockLedger
{
    Task<StockChangeResult> ApplyAsync(StockChange change, CancellationToken ct = default);
    Task<IReadOnlyList<MovementItem>> HistoryAsync(DateTime sinceUtc, CancellationToken ct = default);
}
