/*
 * Keeps categories, racks, products and a stock movement log in lists behind one lock, and serves
 * them through the product catalogue, stock ledger, category admin and rack admin contracts. The
 * constructor seeds categories, then products, then rebuilds the movement history so that each
 * product's running balance ends at its seeded stock. Every stock change goes through Record,
 * which hands out sequential movement ids, and NextLiveTime keeps live timestamps after the latest
 * recorded one. Product edits are checked against a row version drawn from one shared counter, and
 * product reads hand back copies rather than the stored objects.
 */
using Pos.Core.Catalog;
using System.Globalization;
using Pos.Core.Inventory;
using Pos.Infrastructure.Persistence;

namespace Pos.Infrastructure.Development;

/// <summary>
/// An in-memory shop for the sales screen. Same contract as EF, but no database needed.
/// What the counter shows here is exactly what it behaves like against a real shop.
/// </summary>
public sealed class SampleCatalog : IProductCatalog, IStockLedger, ICategoryAdmin, IRackAdmin
{
    /// <summary>
    /// Low stock level given to every seeded and bulk-added grocery product; the pharmacy items set
    /// their own.
    /// </summary>
    private const int LowShelf = 8;

    /// <summary>
    /// Every public member that reads or changes state locks this one object, so the lists and
    /// counters always change together; Record and NextLiveTime take no lock and run only inside a
    /// locked member or the constructor.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<Category> _categories;
    private readonly List<Rack> _racks = new();
    private readonly List<Product> _products = new();
    private readonly List<MovementItem> _movements = new();
    /// <summary>
    /// Next sequence number fed to Barcodes.FormatStore; it only grows, and numbers whose code is
    /// already on a product are skipped.
    /// </summary>
    private long _nextStoreNumber = 126;
    /// <summary>
    /// Movement ids start at 1 and rise by one per Record call; UndoSale deletes a movement but its
    /// id is not handed out again.
    /// </summary>
    private long _nextMovementId = 1;
    /// <summary>
    /// Shared counter for RowVersion: seeded products all start at 1, and each save or touch takes
    /// the next value, so no two saves ever produce the same version.
    /// </summary>
    private uint _version = 1;

    /// <summary>
    /// With withProducts false only the seeded categories exist; Medical builds on that empty shop.
    /// </summary>
    public SampleCatalog(bool withProducts = true)
    {
        // Ids and sort orders are 1-based positions in CategoryOrder, so the first name gets Id 1
        // and SortOrder 1.
        _categories = DevelopmentSeed.CategoryOrder.Select((name, i) => new Category
        {
            Id = i + 1,
            Name = name,
            SortOrder = i + 1,
            Tile = DevelopmentSeed.TileFor(name),
        }).ToList();
        if (!withProducts) return;

        var row = 1;
        var startingStock = new Dictionary<string, decimal>();
        foreach (var s in DevelopmentSeed.Products)
        {
            // BarcodeKind is null with no barcode, Store when Barcodes.IsStore recognises the
            // code, otherwise Manufacturer; the Single lookup throws if a seed product names a
            // category missing from CategoryOrder.
            _products.Add(new Product
            {
                Id = row++,
                Name = s.Name,
                Barcode = s.Barcode,
                BarcodeKind = s.Barcode is null
                    ? null
                    : Barcodes.IsStore(s.Barcode) ? BarcodeKind.Store : BarcodeKind.Maker,
                CategoryId = _categories.Single(c => c.Name == s.Category).Id,
                Unit = s.Unit,
                Price = s.Price,
                Cost = s.Cost,
                StockQty = s.Stock,
                LowStockLevel = LowShelf,
                TrackExpiry = s.Category is "Dairy" or "Bakery",
                RowVersion = _version,
            });
        }
        // Opening quantity is the seeded stock minus the sum of all sample history deltas.
        // Example: stock 20 with history deltas -5 and +3 gives 20 - (-2) = 22, and replaying
        // gives 22, 17, 20, ending at the seeded stock.
        foreach (var p in _products)
        {
            startingStock[p.Name] = p.StockQty - SampleHistory.AllOldestFirst()
                .Where(m => m.Product == p.Name).Sum(m => m.Delta);
            // A zero or negative opening quantity records no receive, but the replay below still
            // starts from it, so the final balance still equals the seeded stock.
            if (startingStock[p.Name] <= 0) continue;
            // The opening receive is dated OpeningAge before DesignNow and is recorded before any
            // history movement, so it takes the lowest ids.
            Record(p, MovementKind.In, startingStock[p.Name], startingStock[p.Name],
                "Opening stock", "Development sample data", null, "Sample data",
                (SampleHistory.DesignNow - SampleHistory.OpeningAge).UtcDateTime);
        }
        // Replays history oldest first, storing the running total as each movement's
        // after-balance; only sales get a bill number. Single throws if a movement names a product
        // that was not seeded or a name shared by two products.
        foreach (var m in SampleHistory.AllOldestFirst())
        {
            var p = _products.Single(x => x.Name == m.Product);
            startingStock[p.Name] += m.Delta;
            Record(p, m.Kind, m.Delta, startingStock[p.Name], m.Reason, m.Note,
                m.Kind == MovementKind.Sale ? SampleHistory.BillNo : null, "Sana Qureshi", m.At.UtcDateTime);
        }
    }

    /// <summary>
    /// Pharmacy variant: the seeded categories with no grocery products, plus pharmacy categories,
    /// medicines with pack sizes, racks and two first-aid items.
    /// </summary>
    public static SampleCatalog Medical()
    {
        var catalog = new SampleCatalog(withProducts: false);
        catalog.AddMedicines();
        return catalog;
    }

    private void AddMedicines()
    {
        // Each new category takes one past the largest id and a sort order of count plus one,
        // which places it last because the seeded sort orders run 1 to n; only First aid gets a
        // tile.
        foreach (var name in new[] { "Tablets & capsules", "Syrups", "First aid" })
        {
            _categories.Add(new Category
            {
                Id = _categories.Max(c => c.Id) + 1,
                Name = name,
                SortOrder = _categories.Count + 1,
                Tile = name == "First aid" ? "Care" : null,
            });
        }
        var tablets = _categories.Single(c => c.Name == "Tablets & capsules").Id;
        var firstAid = _categories.Single(c => c.Name == "First aid").Id;

        // Each row gives tablets per strip (may be null), strips per box, box price, stock, an
        // optional box barcode, the generic name and a rack label; the pack levels themselves come
        // from PackSizes.Build.
        var medicines = new (string Name, string Barcode, int? PerStrip, int Strips, decimal BoxPrice,
            decimal Stock, string? BoxBarcode, string Generic, string Rack)[]
        {
            ("Panadol 500 mg", "8964000123454", 10, 5, 225, 174, "8964000123461", "Paracetamol", "B-3"),
            ("Augmentin 625 mg", "8964000123478", null, 6, 1150, 30, null, "Amoxicillin + clavulanic acid", "C-1"),
            ("Brufen 400 mg", "8964000123485", 10, 3, 120, 85, null, "Ibuprofen", "B-4"),
            ("Surbex-Z", "8964000123492", null, 30, 540, 60, null, "Multivitamin with zinc", "D-2"),
            ("Disprin", "8964000123508", 10, 10, 300, 200, null, "Aspirin", "B-1"),
            ("Softin 10 mg", "8964000123515", 10, 2, 240, 40, null, "Loratadine", "A-5"),
            ("Calpol 500 mg", "8964000123546", 10, 2, 90, 120, null, "Paracetamol", "B-3"),
        };

        // Ids continue after any existing product; in Medical the list is empty, so the first
        // medicine gets 1.
        var id = _products.Count == 0 ? 1 : _products.Max(p => p.Id) + 1;
        foreach (var m in medicines)
        {
            // Every medicine row goes into the tablets category, sells at its smallest pack's
            // price, and warns when stock drops below two boxes' worth of tablets.
            var packs = PackSizes.Build(m.PerStrip, m.Strips, m.BoxPrice, null, null, m.BoxBarcode, null, "Tablet");
            _products.Add(new Product
            {
                Id = id,
                Name = m.Name,
                Barcode = m.Barcode,
                BarcodeKind = BarcodeKind.Maker,
                CategoryId = tablets,
                Unit = ProductUnit.Piece,
                Price = packs.Smallest.Price,
                StockQty = m.Stock,
                LowStockLevel = packs.TabletsPerBox * 2,
                TrackExpiry = true,
                RowVersion = _version,
                Packs = packs.Levels.Select(l => new ProductPack
                {
                    ProductId = id, Name = l.Name, Tablets = l.Tablets,
                    Price = l.Price, PriceTyped = l.PriceTyped, Barcode = l.Barcode,
                }).ToList(),
                GenericName = m.Generic,
                RackLocation = m.Rack,
            });
            // Advanced after each medicine so the two first-aid products continue the same id
            // sequence.
            id++;
        }

        // One rack per distinct label in ordinal order, numbered by position: A-5, B-1, B-3, B-4,
        // C-1, D-2 become ids 1 to 6.
        foreach (var rack in medicines.Select(m => m.Rack).Distinct().Order(StringComparer.Ordinal))
            _racks.Add(new Rack { Id = _racks.Count + 1, Name = rack });

        // The first-aid items carry no pack sizes, rack, generic name or expiry tracking, and keep
        // the default unit.
        _products.Add(new Product
        {
            Id = id++,
            Name = "Peditral ORS",
            Barcode = "8964000123522",
            BarcodeKind = BarcodeKind.Maker,
            CategoryId = firstAid,
            Price = 25,
            StockQty = 48,
            LowStockLevel = 10,
            RowVersion = _version,
        });
        _products.Add(new Product
        {
            Id = id,
            Name = "Dettol 250 ml",
            Barcode = "8964000123539",
            BarcodeKind = BarcodeKind.Maker,
            CategoryId = firstAid,
            Price = 380,
            StockQty = 12,
            LowStockLevel = 4,
            RowVersion = _version,
        });
    }

    /// <summary>
    /// Counts stock changes made through ApplyAsync, ApplySale and opening stock on new products;
    /// UndoSale takes one off, while the constructor and SellFromAnotherCounter leave it alone.
    /// </summary>
    public int AppliedChanges { get; private set; }

    /// <summary>
    /// Unknown product gives ProductMissing; a change that would leave stock negative is refused
    /// with the current quantity and nothing is recorded. Example: stock 3 and delta -5 gives
    /// WouldGoBelowZero(3), while delta -3 is applied and leaves 0.
    /// </summary>
    public Task<StockChangeResult> ApplyAsync(StockChange change, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var product = _products.FirstOrDefault(p => p.Id == change.ProductId);
            if (product is null) return Task.FromResult<StockChangeResult>(new StockChangeResult.ProductMissing());
            var before = product.StockQty;
            if (before + change.Delta < 0)
                return Task.FromResult<StockChangeResult>(new StockChangeResult.WouldGoBelowZero(before));
            product.StockQty = before + change.Delta;
            AppliedChanges++;
            var id = Record(product, change.Kind, change.Delta, product.StockQty,
                change.Reason, change.Note, null, change.UserName, NextLiveTime());
            return Task.FromResult<StockChangeResult>(
                new StockChangeResult.Applied(before, product.StockQty, id));
        }
    }

    /// <summary>
    /// Returns movements at or after the cutoff, newest first. At equal times sales come in
    /// ascending id and other kinds in descending id; a sale with id 4 (key 4) and an adjustment
    /// with id 5 (key -5) list the adjustment first.
    /// </summary>
    public Task<IReadOnlyList<MovementItem>> HistoryAsync(DateTime sinceUtc, CancellationToken ct = default)
    {
        lock (_gate)
            return Task.FromResult<IReadOnlyList<MovementItem>>(_movements
                .Where(m => m.AtUtc >= sinceUtc)
                .OrderByDescending(m => m.AtUtc).ThenBy(m => m.Kind == MovementKind.Sale ? m.Id : -m.Id)
                .ToList());
    }

    /// <summary>
    /// Returns null for an unknown product; otherwise the before and after quantities and the
    /// movement id, which is what UndoSale needs to reverse the sale.
    /// </summary>
    public StockChangeResult.Applied? ApplySale(int productId, decimal quantity, string billNo, string user)
    {
        lock (_gate)
        {
            var product = _products.FirstOrDefault(p => p.Id == productId);
            if (product is null) return null;
            var before = product.StockQty;
            product.StockQty = before - quantity;
            AppliedChanges++;
            var id = Record(product, MovementKind.Sale, -quantity, product.StockQty, null, null,
                billNo, user, NextLiveTime());
            return new StockChangeResult.Applied(before, product.StockQty, id);
        }
    }

    /// <summary>
    /// Adds the quantity back, lowers AppliedChanges and removes that one movement; the caller must
    /// pass the same quantity the sale took, and Single throws if the product is gone.
    /// </summary>
    internal void UndoSale(int productId, decimal quantity, long movementId)
    {
        lock (_gate)
        {
            _products.Single(p => p.Id == productId).StockQty += quantity;
            AppliedChanges--;
            _movements.RemoveAll(m => m.Id == movementId);
        }
    }

    /// <summary>
    /// Mimics a sale at another till: stock drops and a sale is recorded under another user and
    /// bill, without touching AppliedChanges; throws for an unknown product.
    /// </summary>
    public void SellFromAnotherCounter(int productId, decimal quantity)
    {
        lock (_gate)
        {
            var product = _products.Single(x => x.Id == productId);
            product.StockQty -= quantity;
            Record(product, MovementKind.Sale, -quantity, product.StockQty, null, null,
                "01-000001", "Another cashier", NextLiveTime());
        }
    }

    /// <summary>
    /// Uses the current UTC time unless it is not later than the latest movement, then one minute
    /// after that. Example: latest 10:00 and clock 09:30 gives 10:01, so live movements always sort
    /// after the sample history.
    /// </summary>
    private DateTime NextLiveTime()
    {
        var latest = _movements.Count == 0 ? DateTime.MinValue : _movements.Max(m => m.AtUtc);
        return DateTime.UtcNow > latest ? DateTime.UtcNow : latest.AddMinutes(1);
    }

    /// <summary>
    /// Appends a movement stamped with Counter 02 and returns its id; the caller holds the lock and
    /// has already set the product's stock to the after value.
    /// </summary>
    private long Record(Product p, MovementKind kind, decimal delta, decimal after,
        string? reason, string? note, string? bill, string user, DateTime atUtc)
    {
        var id = _nextMovementId++;
        _movements.Add(new MovementItem(id, atUtc, p.Id, p.Name, p.Unit, kind, delta,
            reason, note, bill, after, user, "Counter 02"));
        return id;
    }

    /// <summary>
    /// Counts every SaveAsync call, including ones rejected by validation or conflict.
    /// </summary>
    public int SaveCalls { get; private set; }

    /// <summary>
    /// Adds count products cycling through the categories, with ids after the largest one. Barcodes
    /// are 29 plus the id in ten digits plus a check digit, so id 50 gives 290000000050 and its
    /// check digit; prices run 50 to 2045 in steps of 5, stock 0 to 36. A count of zero or less
    /// adds nothing, and with no categories the modulo throws.
    /// </summary>
    public void AddBulk(int count)
    {
        lock (_gate)
        {
            var row = _products.Count == 0 ? 1 : _products.Max(p => p.Id) + 1;
            for (int i = 0; i < count; i++)
            {
                var c = _categories[i % _categories.Count];
                var digits = "29" + (row + i).ToString("D10", CultureInfo.InvariantCulture);
                _products.Add(new Product
                {
                    Id = row + i,
                    Name = $"{c.Name} item {i + 1:D4}",
                    Barcode = digits + Barcodes.CheckDigit(digits),
                    BarcodeKind = BarcodeKind.Maker,
                    CategoryId = c.Id,
                    Price = 50 + (i % 400) * 5,
                    StockQty = i % 37,
                    LowStockLevel = LowShelf,
                    RowVersion = _version,
                });
            }
        }
    }

    /// <summary>
    /// Sorted by name under the current culture, ties by id; the category name comes from Single,
    /// which holds because DeleteAsync refuses any category still in use.
    /// </summary>
    public Task<IReadOnlyList<ProductListItem>> ListAsync(CancellationToken ct = default)
    {
        lock (_gate) return Task.FromResult<IReadOnlyList<ProductListItem>>(
            _products.OrderBy(p => p.Name, StringComparer.CurrentCulture).ThenBy(p => p.Id)
                     .Select(p =>
                    new ProductListItem(p.Id, p.Name, p.Barcode, p.BarcodeKind == BarcodeKind.Store,
                        p.CategoryId, _categories.Single(c => c.Id == p.CategoryId).Name,
                        p.Unit, p.Price, p.StockQty, p.LowStockLevel, p.TrackExpiry,
                        p.PackSizes, p.GenericName, p.RackLocation, p.Cost)).ToList());
    }

    /// <summary>
    /// Racks in ordinal name order, each with the products whose RackLocation matches its name
    /// exactly; labels matching no rack are counted nowhere.
    /// </summary>
    Task<IReadOnlyList<RackInfo>> IRackAdmin.RacksAsync(CancellationToken ct)
    {
        lock (_gate)
        {
            var placed = new List<RackInfo>();
            placed.AddRange(_racks.OrderBy(r => r.Name, StringComparer.Ordinal)
                .Select(r => new RackInfo(r.Id, r.Name,
                    _products.Count(p => p.RackLocation == r.Name))));
            return Task.FromResult<IReadOnlyList<RackInfo>>(placed);
        }
    }

    /// <summary>
    /// RackRules checks the name against existing racks; the name is stored trimmed, takes one past
    /// the largest id, and starts with no products.
    /// </summary>
    Task<RackResult> IRackAdmin.AddAsync(string name, CancellationToken ct)
    {
        lock (_gate)
        {
            var problem = RackRules.Validate(name, _racks);
            if (problem is not null) return Task.FromResult<RackResult>(new RackResult.Invalid(problem));
            var row = new Rack
            {
                Id = _racks.Count == 0 ? 1 : _racks.Max(r => r.Id) + 1,
                Name = name.Trim(),
            };
            _racks.Add(row);
            return Task.FromResult<RackResult>(new RackResult.Saved(new RackInfo(row.Id, row.Name, 0)));
        }
    }

    /// <summary>
    /// Validation skips the rack's own id so keeping its name passes; products pointing at the old
    /// name move to the new one, so their count follows the rack.
    /// </summary>
    Task<RackResult> IRackAdmin.RenameAsync(int id, string name, CancellationToken ct)
    {
        lock (_gate)
        {
            var problem = RackRules.Validate(name, _racks, renamingId: id);
            if (problem is not null) return Task.FromResult<RackResult>(new RackResult.Invalid(problem));
            var row = _racks.FirstOrDefault(r => r.Id == id);
            if (row is null) return Task.FromResult<RackResult>(new RackResult.Failed(
                "That rack no longer exists. It may have been removed on another counter."));
            var old = row.Name;
            row.Name = name.Trim();
            foreach (var p in _products.Where(p => p.RackLocation == old)) p.RackLocation = row.Name;
            return Task.FromResult<RackResult>(new RackResult.Saved(
                new RackInfo(row.Id, row.Name, _products.Count(p => p.RackLocation == row.Name))));
        }
    }

    /// <summary>
    /// Refused while any product's RackLocation still names this rack.
    /// </summary>
    Task<RackResult> IRackAdmin.DeleteAsync(int id, CancellationToken ct)
    {
        lock (_gate)
        {
            var row = _racks.FirstOrDefault(r => r.Id == id);
            if (row is null) return Task.FromResult<RackResult>(new RackResult.Failed(
                "That rack no longer exists. It may have been removed on another counter."));
            var used = _products.Count(p => p.RackLocation == row.Name);
            if (used > 0) return Task.FromResult<RackResult>(new RackResult.Invalid(RackRules.HasProducts(used)));
            _racks.Remove(row);
            return Task.FromResult<RackResult>(new RackResult.Saved(new RackInfo(row.Id, row.Name, 0)));
        }
    }

    /// <summary>
    /// Categories in sort order with their product count, tile and return days.
    /// </summary>
    public Task<IReadOnlyList<CategoryInfo>> CategoriesAsync(CancellationToken ct = default)
    {
        lock (_gate) return Task.FromResult<IReadOnlyList<CategoryInfo>>(_categories
            .OrderBy(c => c.SortOrder)
            .Select(c => new CategoryInfo(c.Id, c.Name, c.SortOrder,
                _products.Count(p => p.CategoryId == c.Id), c.Tile, c.ReturnDays)).ToList());
    }

    /// <summary>
    /// The new category takes one past both the largest id and the largest sort order, so it lands
    /// last.
    /// </summary>
    public Task<CategoryResult> AddAsync(string name, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var problem = CategoryRules.Validate(name, _categories);
            if (problem is not null) return Task.FromResult<CategoryResult>(new CategoryResult.Invalid(problem));
            var category = new Category
            {
                Id = _categories.Max(c => c.Id) + 1,
                Name = name.Trim(),
                SortOrder = _categories.Max(c => c.SortOrder) + 1,
            };
            _categories.Add(category);
            return Task.FromResult<CategoryResult>(new CategoryResult.Saved(
                new CategoryInfo(category.Id, category.Name, category.SortOrder, 0)));
        }
    }

    /// <summary>
    /// Only the sign of delta counts, so a move is always one step; at either end nothing changes.
    /// After a swap all sort orders are renumbered 1 to n: A1 B2 C3 with C moved by -5 becomes A1
    /// C2 B3.
    /// </summary>
    public Task<CategoryResult> MoveAsync(int id, int delta, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var ordered = _categories.OrderBy(c => c.SortOrder).ToList();
            var at = ordered.FindIndex(c => c.Id == id);
            var swap = at + Math.Sign(delta);
            if (at < 0) return Task.FromResult<CategoryResult>(new CategoryResult.Failed(
                "That category no longer exists. It may have been removed on another counter."));
            if (swap >= 0 && swap < ordered.Count)
            {
                (ordered[at], ordered[swap]) = (ordered[swap], ordered[at]);
                for (int i = 0; i < ordered.Count; i++) ordered[i].SortOrder = i + 1;
            }
            var moved = ordered.Single(x => x.Id == id);
            return Task.FromResult<CategoryResult>(new CategoryResult.Saved(
                new CategoryInfo(moved.Id, moved.Name, moved.SortOrder, 0, moved.Tile)));
        }
    }

    /// <summary>
    /// A null days value clears the category's return window.
    /// </summary>
    public Task<CategoryResult> SetReturnDaysAsync(int id, int? days, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var category = _categories.FirstOrDefault(c => c.Id == id);
            if (category is null) return Task.FromResult<CategoryResult>(new CategoryResult.Failed(
                "That category no longer exists. It may have been removed on another counter."));
            category.ReturnDays = days;
            return Task.FromResult<CategoryResult>(new CategoryResult.Saved(
                new CategoryInfo(category.Id, category.Name, category.SortOrder, 0, category.Tile, category.ReturnDays)));
        }
    }

    /// <summary>
    /// Name of the product's smallest pack, or Tablet when the product is unknown or has no pack
    /// sizes.
    /// </summary>
    public string SmallestUnitOf(int productId)
    {
        lock (_gate) return _products.FirstOrDefault(p => p.Id == productId)?.PackSizes?.Smallest.Name ?? "Tablet";
    }

    /// <summary>
    /// Falls back to Products with no return days when the product or its category is unknown.
    /// </summary>
    public (string Name, int? ReturnDays) CategoryOf(int productId)
    {
        lock (_gate)
        {
            var product = _products.FirstOrDefault(p => p.Id == productId);
            var category = product is null ? null : _categories.FirstOrDefault(c => c.Id == product.CategoryId);
            return (category?.Name ?? "Products", category?.ReturnDays);
        }
    }

    /// <summary>
    /// Refused while any product is in the category, so products never point at a removed category.
    /// </summary>
    public Task<CategoryResult> DeleteAsync(int id, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var category = _categories.FirstOrDefault(c => c.Id == id);
            if (category is null) return Task.FromResult<CategoryResult>(new CategoryResult.Failed(
                "That category no longer exists. It may have been removed on another counter."));
            var used = _products.Count(p => p.CategoryId == id);
            if (used > 0) return Task.FromResult<CategoryResult>(
                new CategoryResult.Invalid(CategoryRules.HasProducts(used)));
            _categories.Remove(category);
            return Task.FromResult<CategoryResult>(new CategoryResult.Saved(
                new CategoryInfo(category.Id, category.Name, category.SortOrder, 0, category.Tile)));
        }
    }

    /// <summary>
    /// Validation skips this category's own id, so keeping or re-casing its current name is not
    /// treated as a duplicate.
    /// </summary>
    public Task<CategoryResult> RenameAsync(int id, string name, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var problem = CategoryRules.Validate(name, _categories, renamingId: id);
            if (problem is not null) return Task.FromResult<CategoryResult>(new CategoryResult.Invalid(problem));

            var category = _categories.FirstOrDefault(c => c.Id == id);
            if (category is null) return Task.FromResult<CategoryResult>(new CategoryResult.Failed(
                "That category no longer exists. It may have been removed on another counter."));
            category.Name = name.Trim();
            return Task.FromResult<CategoryResult>(new CategoryResult.Saved(
                new CategoryInfo(category.Id, category.Name, category.SortOrder,
                    _products.Count(p => p.CategoryId == id), category.Tile)));
        }
    }

    /// <summary>
    /// Returns a copy, so caller edits change nothing stored until SaveAsync.
    /// </summary>
    public Task<Product?> GetAsync(int id, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var p = _products.FirstOrDefault(p => p.Id == id);
            return Task.FromResult(p is null ? null : Copy(p));
        }
    }

    /// <summary>
    /// Keeps drawing numbers until the code matches no product's main barcode; every number drawn
    /// is used up, even one that was skipped.
    /// </summary>
    public Task<string> GenerateStoreBarcodeAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            string code;
            do { code = Barcodes.FormatStore(_nextStoreNumber++); }
            while (_products.Any(p => p.Barcode == code));
            return Task.FromResult(code);
        }
    }

    /// <summary>
    /// Steps run in order: count the call, validate, reject a barcode clash, then create the
    /// product or check that it exists and its version, copy the fields, bump the version, and
    /// record opening stock for new products only.
    /// </summary>
    public Task<SaveProductResult> SaveAsync(ProductDraft draft, int? id,
        uint rowVersion = 0, CancellationToken ct = default)
    {
        lock (_gate)
        {
            ++SaveCalls;
            var (valid, problems) = ProductRules.Validate(draft);
            if (valid is null)
                return Task.FromResult<SaveProductResult>(new SaveProductResult.Invalid(problems));

            if (valid.Barcode is { } code)
            {
                // A clash is any other product whose main or pack barcode equals the draft's main
                // barcode; for a new product id is null, so every product is compared.
                var clash = _products.FirstOrDefault(p =>
                    (p.Barcode == code || p.Packs.Any(k => k.Barcode == code)) && p.Id != id);
                if (clash is not null)
                    return Task.FromResult<SaveProductResult>(new SaveProductResult.Invalid(
                        new Dictionary<ProductField, string>
                        {
                            [ProductField.Barcode] = ProductRules.AlreadyUsedBy(clash.Name),
                        }));
            }

            Product product;
            if (id is null)
            {
                // The new product joins the list before its fields are filled, which is unseen by
                // others because the lock is held until the method returns.
                product = new Product { Id = _products.Count == 0 ? 1 : _products.Max(p => p.Id) + 1, Name = valid.Name };
                _products.Add(product);
            }
            else
            {
                product = _products.FirstOrDefault(p => p.Id == id);
                if (product is null)
                    return Task.FromResult<SaveProductResult>(new SaveProductResult.Conflict(
                        "This product no longer exists. Close the form."));
                // The version must equal the one last handed out for this product; the default 0
                // never matches because versions start at 1, and a mismatch changes nothing.
                if (product.RowVersion != rowVersion)
                    return Task.FromResult<SaveProductResult>(new SaveProductResult.Conflict(
                        "Someone else changed this product. Close the form and open it again."));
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
            // Packs are replaced wholesale; a draft without packs leaves an empty list.
            product.Packs = (valid.Packs?.Levels ?? Array.Empty<PackLevel>())
                .Select(l => new ProductPack
                {
                    ProductId = product.Id, Name = l.Name, Tablets = l.Tablets,
                    Price = l.Price, PriceTyped = l.PriceTyped, Barcode = l.Barcode,
                })
                .ToList();
            product.RowVersion = ++_version;
            // Only a new product takes opening stock; edits never change StockQty, which moves
            // only through stock changes and sales.
            if (id is null && valid.OpeningStock > 0)
            {
                product.StockQty = valid.OpeningStock;
                AppliedChanges++;
                Record(product, MovementKind.In, valid.OpeningStock, product.StockQty,
                    "Opening stock", null, null, "Sana Qureshi", NextLiveTime());
            }
            return Task.FromResult<SaveProductResult>(new SaveProductResult.Saved(Copy(product)));
        }
    }

    /// <summary>
    /// Gives the product a new version, so a later save with the version read earlier gets a
    /// conflict.
    /// </summary>
    public void TouchFromAnotherCounter(int id)
    {
        lock (_gate) _products.Single(p => p.Id == id).RowVersion = ++_version;
    }

    /// <summary>
    /// The copy attaches the Category object and gets its own Packs list, though that list holds
    /// the same ProductPack objects.
    /// </summary>
    private Product Copy(Product p) => new()
    {
        Id = p.Id, Name = p.Name, Barcode = p.Barcode, BarcodeKind = p.BarcodeKind,
        CategoryId = p.CategoryId, Category = _categories.Single(c => c.Id == p.CategoryId),
        Unit = p.Unit, Price = p.Price, Cost = p.Cost, StockQty = p.StockQty,
        LowStockLevel = p.LowStockLevel, TrackExpiry = p.TrackExpiry, IsActive = p.IsActive, RowVersion = p.RowVersion,
        Packs = p.Packs.ToList(),
        GenericName = p.GenericName, RackLocation = p.RackLocation,
    };
}
