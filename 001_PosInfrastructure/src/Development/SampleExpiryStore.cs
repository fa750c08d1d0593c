/*
 * Builds the expiry view's data from the sample catalog: only products marked for expiry tracking
 * are kept, and a fixed set of batches is attached to four of them by name. LoadAsync returns both
 * lists together, and WarnDaysAsync returns the warning window given to the constructor. With
 * empty set, the products still load but no batches do.
 */
using Pos.Core.Catalog;
using Pos.Core.Inventory;

namespace Pos.Infrastructure.Development;

/// <summary>
/// Sample near-expiry batches for the tracked milk, bread, yogurt and butter products, so the in-app
/// browser-preview shows expiry the way a real store does.
/// </summary>
public sealed class SampleExpiryStore : IExpiryStore
{
    /// <summary>
    /// The catalog, the warning window and the empty flag are set once in the constructor, and the
    /// methods only read them.
    /// </summary>
    private SampleCatalog _catalog; private int _warnDays; private bool _empty;
    public SampleExpiryStore(SampleCatalog catalog, int warnDays = ExpiryRules.DefaultWarnDays, bool empty = false) { _catalog = catalog; _warnDays = warnDays; _empty = empty; }

    public async Task<(IReadOnlyList<ExpiryProduct> Products, IReadOnlyList<ExpiryBatch> Batches)> LoadAsync(CancellationToken ct = default)
    {
        var products = (await _catalog.ListAsync(ct)).Where(p => p.TrackExpiry)
            .Select(p => new ExpiryProduct(p.Id, p.Name, p.Unit, p.StockQty, p.Barcode, p.TrackExpiry, p.Packs)).ToList();
        if (_empty) return (products, []);
        // Id uses Single, so each named product must appear exactly once among the tracked
        // products, or loading throws.
        var milk = Id(products, "Olper's Full Cream Milk 1 L"); var bread = Id(products, "Dawn Bread Large"); var yogurt = Id(products, "Nestlé Dahi 400 g");
        var butter = Id(products, "Nurpur Butter 200 g");
        var batches = new List<ExpiryBatch>
        {
            Batch(1, milk, "OL-2311", new DateOnly(2026, 11, 10), 24, "G02-000002", "Punjab Dairy Distributors", -8),
            Batch(2, milk, "OL-2318", new DateOnly(2026, 11, 18), 24, "G02-000002", "Punjab Dairy Distributors", -1),
            Batch(3, milk, "OL-2402", new DateOnly(2026, 12, 20), 24, "G02-000005", "Punjab Dairy Distributors", 0),
            Batch(4, bread, "DB-1111", new DateOnly(2026, 11, 12), 30, "G02-000004", "City Bakers", 0),
            Batch(5, yogurt, "ND-88", new DateOnly(2026, 11, 9), 12, "G01-000003", "Punjab Dairy Distributors", -5),
            Batch(6, yogurt, "ND-91", new DateOnly(2026, 11, 25), 20, "G02-000005", "Punjab Dairy Distributors", 0),
            Batch(7, butter, null, new DateOnly(2027, 2, 15), 24, "G02-000005", "Punjab Dairy Distributors", 0),
        };
        return (products, batches);
    }

    public Task<int> WarnDaysAsync(CancellationToken ct = default) => Task.FromResult(_warnDays);

    /// <summary>
    /// Every batch's received time is offset from this one fixed instant, so the sample data does
    /// not depend on the clock.
    /// </summary>
    static readonly DateTime Received = new(2026, 11, 3, 6, 0, 0, DateTimeKind.Utc);

    private static int Id(List<ExpiryProduct> products, string name) => products.Single(p => p.Name == name).Id;

    static ExpiryBatch Batch(long id, int productId, string? batch, DateOnly expiry, int qty, string receipt, string supplier, int receivedDays)
        => new(id, productId, batch!, expiry, qty, receipt, supplier, Received.AddDays(8 + receivedDays), SupplierAccent(supplier));
    /// <summary>
    /// Punjab Dairy Distributors maps to 2 and City Bakers to 7; any other supplier falls back to
    /// 1.
    /// </summary>
    static int SupplierAccent(string supplier) => supplier switch { "Punjab Dairy Distributors" => 2, "City Bakers" => 7, _ => 1 };
}
