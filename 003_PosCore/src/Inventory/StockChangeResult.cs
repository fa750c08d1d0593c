/*
 * Outcome of one stock change, as one of three alternative nested records.
 */
namespace Pos.Core.Inventory;

public abstract record StockChangeResult
{
    /// <summary>
    /// Private, so only the nested records below can derive from it.
    /// </summary>
    private StockChangeResult() { }

    public sealed record Applied(decimal Before, decimal After, long MovementId) : StockChangeResult;
    public sealed record WouldGoBelowZero(decimal StockNow) : StockChangeResult;
    public sealed record ProductMissing() : StockChangeResult;
}
