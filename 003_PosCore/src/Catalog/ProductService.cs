/*
 * Handles the admin side of the product catalog: listing products and categories, taking store
 * barcodes, and saving the product form. Every method opens its own unit of work from the factory
 * and disposes it on return. SaveAsync validates the draft, rejects barcodes held by other
 * products, creates or loads the row with a version check, then copies every field across. Opening
 * stock for a new product is written as a stock movement in the same transaction as the row, using
 * the cashier and counter passed in at construction.
 */
using Pos.Core.Abstractions;
using Pos.Core.Inventory;

namespace Pos.Core.Catalog;

/// <summary>Admin-facing catalog commands. The opening-stock flow credits stock in the
/// same transaction that creates the row, stamped with the signed-on cashier and counter.</summary>
public sealed class ProductService : IProductCatalog
{
    /// <summary>
    /// Each call makes its own unit of work from this factory, so no tracked state carries over
    /// between calls.
    /// </summary>
    private readonly IUnitOfWorkFactory _data;
    /// <summary>
    /// Optional because only opening stock on a new product needs the cashier; without one, that
    /// case throws.
    /// </summary>
    private readonly ISessionContext? _session;
    private readonly ICounterIdentity? _counter;

    public ProductService(IUnitOfWorkFactory data, ISessionContext? session = null, ICounterIdentity? counter = null)
    {
        _data = data;
        _session = session;
        _counter = counter;
    }

    public async Task<IReadOnlyList<ProductListItem>> ListAsync(CancellationToken ct = default)
    {
        await using var uow = _data.Create();
        return (await uow.Products.ListAsync(ct)).Select(ToItem).ToList();
    }

    /// <summary>Every category with how many products it holds — the admin
    /// grid's counts and the product form's picker in one read.</summary>
    public async Task<IReadOnlyList<CategoryInfo>> CategoriesAsync(CancellationToken ct = default)
    {
        await using var uow = _data.Create();
        var categories = await uow.Categories.ListAsync(ct);
        // Counts come from the full product list, grouped in memory by category id; a category
        // with no products is absent here and gets zero from GetValueOrDefault.
        var counts = (await uow.Products.ListAsync(ct))
            .GroupBy(p => p.CategoryId)
            .ToDictionary(g => g.Key, g => g.Count());
        return categories
            .Select(c => new CategoryInfo(c.Id, c.Name, c.SortOrder, counts.GetValueOrDefault(c.Id), c.Tile, c.ReturnDays))
            .ToList();
    }

    public async Task<Product?> GetAsync(int id, CancellationToken ct = default)
    {
        await using var uow = _data.Create();
        return await uow.Products.GetAsync(id, ct);
    }

    /// <summary>Takes the next store barcode.</summary>
    public async Task<string> GenerateStoreBarcodeAsync(CancellationToken ct = default)
    {
        await using var uow = _data.Create();
        return await uow.Products.TakeNextStoreBarcodeAsync(ct);
    }

    /// <summary>
    /// Saves the form. <paramref name="id"/> null creates; set, updates. The server re-validates
    /// everything — the form's errors are advisory — and a barcode already on another product
    /// comes back as the owner's name, whether checked up front or lost in the save race.
    /// Pack-level barcodes ride along under the same rule: one tablet strip on two products
    /// would price a sale by a coin flip at the register.
    /// </summary>
    public async Task<SaveProductResult> SaveAsync(ProductDraft draft, int? id, uint rowVersion = 0, CancellationToken ct = default)
    {
        // A null valid draft means validation failed, and nothing is read from or written to the
        // store.
        var (valid, errors) = ProductRules.Validate(draft);
        if (valid is null)
            return new SaveProductResult.Invalid(errors);

        await using var uow = _data.Create();

        // Whatever kind the barcode is, it must be unique across products.
        var product = valid.Barcode is null ? null : await uow.Products.FindByBarcodeAsync(valid.Barcode, ct);
        // When id is null, any match counts as a duplicate. When editing product 7, a match on
        // product 7 is its own barcode and passes.
        if (product is not null && product.Id != id)
            return Duplicate(product.Name);

        // Pack barcodes are checked in order, and the first collision ends the save with that
        // pack's field.
        foreach (var (field, barcode) in PackBarcodes(valid))
        {
            // A pack level may not scan as the product itself.
            if (barcode == valid.Barcode)
                return new SaveProductResult.Invalid(new Dictionary<ProductField, string> { [field] = ProductRules.AlreadyUsedBy(valid.Name) });

            var packOwner = await uow.Products.FindByBarcodeAsync(barcode, ct);
            if (packOwner is not null && packOwner.Id != id)
                return new SaveProductResult.Invalid(new Dictionary<ProductField, string> { [field] = ProductRules.AlreadyUsedBy(packOwner.Name) });
        }

        if (id is null)
        {
            product = new Product { Name = valid.Name };
            uow.Products.Add(product);
        }
        else
        {
            product = await uow.Products.GetAsync(id.Value, ct);
            if (product is null)
                return new SaveProductResult.Conflict(RemovedElsewhere);

            // The caller passes the version it loaded. Any save since then has bumped it, so the
            // two no longer match.
            if (product.RowVersion != rowVersion)
                return new SaveProductResult.Conflict(ChangedElsewhere);
        }

        product.Name = valid.Name;
        product.Barcode = valid.Barcode;
        product.BarcodeKind = valid.BarcodeKind;
        product.CategoryId = valid.CategoryId;
        product.Unit = valid.Unit;
        product.Price = valid.Price;
        product.Cost = valid.Cost;
        product.LowStockLevel = valid.LowStockLevel;
        product.GenericName = valid.GenericName;
        product.RackLocation = valid.RackLocation;
        product.TrackExpiry = valid.TrackExpiry;
        // Pack levels are rebuilt from the draft rather than merged, so a level removed on the
        // form is gone after the save.
        product.Packs.Clear();
        foreach (var level in valid.Packs?.Levels ?? [])
            product.Packs.Add(new ProductPack { Name = level.Name, Tablets = level.Tablets, Price = level.Price, PriceTyped = level.PriceTyped, Barcode = level.Barcode });

        // Bump the version so a save started from an older copy of the row is refused.
        product.RowVersion++;
        // Only data-conflict and concurrency exceptions are caught below. The
        // InvalidOperationExceptions thrown in this block reach the caller.
        try
        {
            // Opening stock goes through the same recorded path as every other
            // change on the shelf: one movement, inside the transaction the new
            // row was saved in.
            if (id is null && valid.OpeningStock > 0)
            {
                // Both lookups throw before anything is saved, so a missing cashier or counter
                // leaves no product row behind.
                var user = _session?.CashierName ?? throw new InvalidOperationException("Opening stock needs the signed-in cashier.");
                // Stamped against this counter.
                var counterId = _counter?.CounterId ?? throw new InvalidOperationException("Opening stock needs this counter.");
                await uow.ExecuteInTransactionAsync(async t =>
                {
                    // The row is saved first inside the transaction, so the stock change refers to
                    // the saved product's Id.
                    await uow.SaveChangesAsync(t);
                    var change = new StockChange(product.Id, valid.OpeningStock, MovementKind.In, "Opening stock", null, null, user, counterId);
                    // Any result other than Applied throws, and the exception leaves the
                    // transaction callback.
                    if (await uow.Stock.ApplyAsync(change, t) is not StockChangeResult.Applied opened)
                        throw new InvalidOperationException("The opening stock couldn't be recorded.");
                    // Copies the resulting quantity onto the returned product, so the caller sees
                    // the opening stock without reading it again.
                    product.StockQty = opened.After;
                }, ct);
            }
            else
            {
                await uow.SaveChangesAsync(ct);
            }
            return new SaveProductResult.Saved(product);
        }
        catch (DataConflictException e) when (e.Conflict == DataConflict.DuplicateBarcode && valid.Barcode is not null)
        {
            // Two admins saving the same barcode at once: the index, not the duplicate
            // check above, is what stops them. The check names the owner; a race names
            // "another product" when the owner can't be found.
            await using var retry = _data.Create();
            // A fresh unit of work is used for the lookup, leaving the one whose save failed
            // untouched.
            var owner = await retry.Products.FindByBarcodeAsync(valid.Barcode, ct);
            return Duplicate(owner?.Name ?? "another product");
        }
        catch (DataConflictException e) when (e.Conflict == DataConflict.MissingReference)
        {
            // Every missing-reference conflict is reported against the category field.
            return new SaveProductResult.Invalid(new Dictionary<ProductField, string> { [ProductField.Category] = "Choose a category" });
        }
        catch (ConcurrencyConflictException)
        {
            return new SaveProductResult.Conflict(ChangedElsewhere);
        }
    }

    /// <summary>Every non-blank pack-level barcode with the field it sits under, so a collision
    /// names the exact box.</summary>
    private static IEnumerable<(ProductField Field, string Barcode)> PackBarcodes(ValidProduct valid)
    {
        foreach (var pack in valid.Packs?.Levels ?? [])
        {
            if (pack.Barcode is { } barcode)
                yield return (pack.Name == "Strip" ? ProductField.PackStripBarcode : ProductField.PackBoxBarcode, barcode);
        }
    }

    private static SaveProductResult Duplicate(string ownerName) =>
        new SaveProductResult.Invalid(new Dictionary<ProductField, string> { [ProductField.Barcode] = ProductRules.AlreadyUsedBy(ownerName) });

    public const string ChangedElsewhere = "Someone else changed this product. Close the form and open it again.";
    public const string RemovedElsewhere = "This product no longer exists. Close the form.";

    /// <summary>
    /// A category that isn't loaded shows as an empty name, and the barcode kind becomes a
    /// true/false store flag.
    /// </summary>
    private static ProductListItem ToItem(Product p) => new(
        p.Id,
        p.Name,
        p.Barcode,
        p.BarcodeKind == BarcodeKind.Store,
        p.CategoryId,
        p.Category?.Name ?? string.Empty,
        p.Unit,
        p.Price,
        p.StockQty,
        p.LowStockLevel,
        p.TrackExpiry,
        p.PackSizes,
        p.GenericName,
        p.RackLocation,
        p.Cost);
}
