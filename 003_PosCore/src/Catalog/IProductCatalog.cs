/*
 * Serves the product screen: the list, the categories, one item, a new store barcode, and the
 * save.
 */
namespace Pos.Core.Catalog;

/// <summary>The surface the product screen binds to: the item list, the categories, one item, a fresh store
/// barcode and the save.</summary>
public interface IProductCatalog
{
    Task<IReadOnlyList<ProductListItem>> ListAsync(CancellationToken ct = default);
    Task<IReadOnlyList<CategoryInfo>> CategoriesAsync(CancellationToken ct = default);
    Task<Product?> GetAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so the caller must handle getting no barcode.
    /// </summary>
    Task<string?> GenerateStoreBarcodeAsync(CancellationToken ct = default);
    /// <summary>
    /// rowVersion carries the version the form opened with, for the check that
    /// ConcurrencyConflictException describes.
    /// </summary>
    Task<SaveProductResult> SaveAsync(ProductDraft draft, int? id, uint rowVersion = 0, CancellationToken ct = default);
}
