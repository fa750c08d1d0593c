/*
 * Every stock change passes through one call that returns a result.
 */
using Pos.Core.Inventory;

namespace Pos.Core.Abstractions;

public interface IStockRepository
{
    Task<StockChangeResult> ApplyAsync(StockChange change, CancellationToken ct = default);
}
