/*
 * Defines the product repository working set: lookups by id and barcode, the full list, adding a
 * product, and store barcode numbering.
 */
using Pos.Core.Catalog;

namespace Pos.Core.Abstractions;

/// <summary>Repository working set: one method per actual use. Not a generic CRUD.</summary>
public interface IProductRepository
{
    Task<Product?> GetAsync(int id, CancellationToken ct = default);
    Task<Product?> FindByBarcodeAsync(string barcode, CancellationToken ct = default);
    Task<IReadOnlyList<Product>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns nothing and takes no token, so the new product is written when the owning unit of
    /// work saves.
    /// </summary>
    void Add(Product product);

    /// <summary>Next free store barcode. Call it under the same lock that wraps the save, so two screens can't
    /// both take the same one.</summary>
    Task<string> TakeNextStoreBarcodeAsync(CancellationToken ct = default);
}
