/*
 * Moves a category one place up or down and sets its return-days limit, each on a fresh unit of
 * work. Moving swaps two neighbours and rewrites every sort position in one transaction. Any
 * failure other than cancellation becomes Failed.
 */
using Pos.Core.Abstractions;

namespace Pos.Core.Catalog;

public sealed partial class CategoryAdminService
{
    public async Task<CategoryResult> MoveAsync(
        int id, int delta, CancellationToken ct = default)
    {
        try
        {
            await using var uow = data.Create();
            CategoryInfo? moved = null;
            await uow.ExecuteInTransactionAsync(async t =>
            {
                var all = await uow.Categories.ListAsync(t);
                var order = all.Select(c => c.Id).ToList();
                var at = order.IndexOf(id);
                // Only the sign of delta counts: with ids [4,7,9], moving 9 by -1 gives at 2 and
                // to 1, so the order becomes [4,9,7].
                var to = at + Math.Sign(delta);
                // An unknown id or a move past either end saves nothing and leaves moved null, so
                // the caller gets NotFound.
                if (at < 0 || to < 0 || to >= order.Count) return;

                (order[at], order[to]) = (order[to], order[at]);
                // Renumbers every row 1..n in list order, which closes any gaps; rows already in
                // the right place are left alone.
                for (var i = 0; i < order.Count; i++)
                {
                    var row = await uow.Categories.GetForUpdateAsync(order[i], t);
                    if (row is not null && row.SortOrder != i + 1) row.SortOrder = i + 1;
                }
                await uow.SaveChangesAsync(t);

                // Read back after saving so the result carries the new SortOrder.
                var saved = await uow.Categories.GetForUpdateAsync(id, t);
                moved = saved is null
                    ? null
                    : new CategoryInfo(saved.Id, saved.Name, saved.SortOrder, 0, saved.Tile);
            }, ct);
            return moved is not null
                ? new CategoryResult.Saved(moved)
                : new CategoryResult.Failed(NotFound);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new CategoryResult.Failed(SaveFailed);
        }
    }

    public async Task<CategoryResult> SetReturnDaysAsync(
        int id, int? days, CancellationToken ct = default)
    {
        // Null and -1 are accepted; only values below -1 are refused.
        if (days is { } nonsense && nonsense < -1)
            return new CategoryResult.Invalid(
                "Choose a return time limit");

        try
        {
            await using var uow = data.Create();
            var saved = await uow.Categories.GetForUpdateAsync(id, ct);
            if (saved is null) return new CategoryResult.Failed(NotFound);

            saved.ReturnDays = days;
            await uow.SaveChangesAsync(ct);
            return new CategoryResult.Saved(new CategoryInfo(
                saved.Id, saved.Name, saved.SortOrder, 0, saved.Tile, saved.ReturnDays));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new CategoryResult.Failed(SaveFailed);
        }
    }
}
