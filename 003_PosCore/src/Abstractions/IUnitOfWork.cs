/*
 * Hands out the five repository working sets and owns their saving. Standalone edits call
 * SaveChangesAsync, and business operations wrap their steps in ExecuteInTransactionAsync. Callers
 * release the unit with await using.
 */
namespace Pos.Core.Abstractions;

/// <summary>Application services depend on the repository working sets and Inventory use cases only —
/// never on EF types, DbContext, or concrete repository implementations.</summary>
public interface IUnitOfWork : IAsyncDisposable
{
    /// <summary>
    /// All five repositories belong to this one unit, so changes made through them are saved
    /// together.
    /// </summary>
    IProductRepository Products { get; }
    ICategoryRepository Categories { get; }
    IRackRepository Racks { get; }
    ISettingsRepository Settings { get; }
    IStockRepository Stock { get; }

    /// <summary>Stamps every row this unit changed and saves once, for the writes that stand alone — a settings
    /// screen, a category, a rack. Business operations go through <see cref="ExecuteInTransactionAsync"/>.</summary>
    Task<int> SaveChangesAsync(CancellationToken ct = default);

    /// <summary>Runs under the database's single-writer lock, so two till PCs can never take the same barcode or
    /// bill number. Never call it from inside another transaction.</summary>
    Task ExecuteInTransactionAsync(Func<CancellationToken, Task> work, CancellationToken ct = default);
}
