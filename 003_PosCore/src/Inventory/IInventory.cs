namespace Pos.Core.Inventory;

/// <summary>Whatever changes stock for whatever reason. Stock still cannot be edited in place — the reason a
/// change happened is recorded on the movement, so the record explains each change.</summary>
public interface IInventory
{
    /// <summary>The one command a stock form uses. Out fails where there is no stock; a reason is required for
    /// an adjustment.</summary>
    Task<AdjustResult> AdjustAsync(AdjustmentDraft draft, CancellationToken ct = default);

    /// <summary>Restock History — the last <paramref name="days"/> (7 when not asked) of every stock movement,
    /// across the store.</summary>
    Task<IReadOnlyList<MovementItem>> HistoryAsync(int days = 7, CancellationToken ct = default);
}
