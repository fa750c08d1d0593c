/*
 * Builds a complete sample shop in an empty database, adds the sample catalogue next to an
 * existing one, and clears every shop table. SeedAsync first checks that products, store, counters
 * and cashiers are all empty. Then, inside one transaction, it saves store settings, a counter,
 * cashiers, categories and products, works back from each product's final stock to an opening
 * level, writes one discounted bill and replays the back-dated movements so that each row's before
 * and after quantities chain. AddSampleProductsAsync skips products whose name or barcode is taken
 * and creates only the categories that are missing. ResetSampleAsync empties the database only
 * when the store row carries the sample flag, while EmptyAsync empties it whatever is in it.
 */
using Microsoft.EntityFrameworkCore;
using Pos.Core;
using Pos.Core.Catalog;
using Pos.Core.Inventory;
using Pos.Core.Sales;
using Pos.Core.Settings;
using Pos.Core.Staff;
using Pos.Infrastructure.Development;

namespace Pos.Infrastructure.Persistence;

public static class DevelopmentSeed
{
    /// <summary>
    /// Fixed order of the seeded categories: SeedAsync gives each a SortOrder of its index plus
    /// one, so Dairy is 1 and Clothing is 9. Every Category used in Products must appear here, or
    /// the byName lookup in SeedAsync throws.
    /// </summary>
    public static readonly IReadOnlyList<string> CategoryOrder =
    [
        "Dairy",
        "Grocery",
        "Drinks",
        "Snacks",
        "Household",
        "Personal care",
        "Bakery",
        "Fruit & veg",
        "Clothing"
    ];

    /// <summary>
    /// Columns are name, category, barcode, unit, price, cost and stock. A barcode starting with
    /// POS is handled as a store barcode and any other as a manufacturer barcode. Stock is the
    /// level after all sample history, not the opening level.
    /// </summary>
    public static readonly IReadOnlyList<SampleProduct> Products =
    [
        new("Olper's Full Cream Milk 1 L",  "Dairy",        "2000000001012", ProductUnit.Piece, 370,   338,  64),
        new("Dawn Bread Large",             "Bakery",       "2000000001029", ProductUnit.Piece, 210,   188,  22),
        new("Farm Eggs, dozen",             "Dairy",        "POS00000102",   ProductUnit.Pack,  390,   350,  31),
        new("Pepsi 1.5 L",                  "Drinks",       "2000000001036", ProductUnit.Piece, 200,   176,  48),
        new("Lay's Masala 75 g",            "Snacks",       "2000000001043", ProductUnit.Piece, 100,    86,  90),
        new("Super Kernel Basmati 5 kg",    "Grocery",      "2000000001050", ProductUnit.Piece, 2400, 2180,  30),
        new("Nestlé Pure Life 1.5 L",       "Drinks",       "2000000001067", ProductUnit.Piece, 110,    92,  72),
        new("Sugar 1 kg pack",              "Grocery",      "POS00000101",   ProductUnit.Kg,    170,   152, 120),
        new("Nurpur Butter 200 g",          "Dairy",        "2000000001074", ProductUnit.Piece, 560,   505,  18),
        new("Nestlé Dahi 400 g",            "Dairy",        "2000000001081", ProductUnit.Piece, 230,   205,  26),
        new("Bananas, dozen",               "Fruit & veg",  "POS00000103",   ProductUnit.Pack,  240,   200,  15),
        new("National Ketchup 800 g",       "Grocery",      "2000000001098", ProductUnit.Piece, 450,   405,  24),
        new("Surf Excel 1 kg",              "Household",    "2000000001104", ProductUnit.Piece, 750,   680,   6),
        new("Sunsilk Shampoo 360 ml",       "Personal care","2000000001111", ProductUnit.Piece, 1020,  925,  14),
        new("Knorr Chicken Noodles",        "Snacks",       "2000000001128", ProductUnit.Piece, 70,     60,  80),
        new("Dalda Cooking Oil 5 L",        "Grocery",      "2000000001135", ProductUnit.Piece, 2950, 2760,  12),
        new("Tapal Danedar 950 g",          "Grocery",      "2000000001142", ProductUnit.Piece, 1900, 1745,  20),
        new("Lux Soap Rose, pack of 3",     "Personal care","2000000001159", ProductUnit.Piece, 495,   448,  40),
        new("Shan Biryani Masala 50 g",     "Grocery",      "2000000001166", ProductUnit.Piece, 150,   128,  58),
        new("Ariel Detergent 1 kg",         "Household",    "2000000001173", ProductUnit.Piece, 820,   745,   4),
        new("Colgate MaxFresh 150 g",       "Personal care","2000000001180", ProductUnit.Piece, 390,   352,   0),
        new("Cotton T-Shirt, Large",        "Clothing",     "POS00000125",   ProductUnit.Piece, 1450,  980,  52),
        new("Cotton T-Shirt, Medium",       "Clothing",     "POS00000124",   ProductUnit.Piece, 1450,  980,  36),
        new("Cotton T-Shirt, Small",        "Clothing",     "POS00000123",   ProductUnit.Piece, 1450,  980,  40)
    ];

    // One tile per category; a name that is not a sample category gets none.
    public static string TileFor(string name) => name switch
    {
        "Dairy" => "Dairy",
        "Grocery" => "Grocery",
        "Drinks" => "Drinks",
        "Snacks" => "Snacks",
        "Household" => "Home",
        "Personal care" => "Care",
        "Bakery" => "Bakery",
        "Fruit & veg" => "Produce",
        "Clothing" => "Clothing",
        _ => null,
    };

    // Empty the shop, but only when what is in it is sample data.
    public static async Task<bool> ResetSampleAsync(PosDbContext db, CancellationToken ct = default)
    {
        // The row is read only for its flag, so it is not tracked. An empty store table gives null
        // and counts as not sample, so nothing is wiped.
        var store = await db.Store.AsNoTracking().FirstOrDefaultAsync(ct);
        if (store is null || !store.IsSampleData) return false;
        await EmptyAsync(db, ct);
        return true;
    }

    // Take everything out, whatever is in it, and start the numbering again.
    public static async Task EmptyAsync(PosDbContext db, CancellationToken ct = default)
    {
        // All the tables are truncated in one statement so that cascade can take rows that
        // reference each other together, and restart identity makes new ids count from 1 again.
        // The barcode sequence row is kept and set back to 1, so store barcodes are issued from
        // the start again.
        await db.Database.ExecuteSqlRawAsync(
            "truncate table sale_lines, stock_movements, label_jobs, sales, products, " +
            "racks, categories, counters, cashiers, store, " +
            "sync_outbox " +
            "restart identity cascade; " +
            "update store_barcode_sequence set next_value = 1 where id = 1;", ct);
    }

    // Add the catalogue anyway, next to what is already there. A name or
    // barcode already in the catalogue is skipped, so this is safe to run
    // twice. Returns how many were added.
    public static async Task<int> AddSampleProductsAsync(PosDbContext db, int counterId,
        CancellationToken ct = default)
    {
        // Every product added here gets a low-stock level of 8, whatever its stock.
        const int StartingLowStock = 8;

        var existingNames = await db.Products.Select(p => p.Name).ToListAsync(ct);
        // Names are compared ignoring case, so an existing "bananas, dozen" blocks the sample
        // "Bananas, dozen".
        var names = existingNames.ToHashSet(StringComparer.OrdinalIgnoreCase);

        var existingCodes = await db.Products
            .Where(p => p.Barcode != null)
            .Select(p => p.Barcode!)
            .ToListAsync(ct);
        // Pack barcodes are collected too, so a sample product cannot take a code already used by
        // a pack. Barcodes are matched exactly, unlike names.
        var packCodes = await db.ProductPacks
            .Where(p => p.Barcode != null)
            .Select(p => p.Barcode!)
            .ToListAsync(ct);
        var codes = existingCodes.Concat(packCodes).ToHashSet();

        // A sample is added only when both its name and its barcode are free. A sample with no
        // barcode is judged by its name alone.
        var missing = Products.Where(s =>
            !names.Contains(s.Name) &&
            (s.Barcode is null || !codes.Contains(s.Barcode))).ToList();
        if (missing.Count == 0) return 0;

        var categories = await db.Categories.ToListAsync(ct);
        // This is the highest existing SortOrder, or 0 when there are no categories, so new
        // categories sort after the existing ones. With existing orders 1 to 4, two new categories
        // get 5 and 6.
        var sortOrder = categories.Select(c => c.SortOrder).DefaultIfEmpty(0).Max();
        var wantedCategories = missing.Select(s => s.Category).Distinct()
            .Where(n => categories.All(c => !string.Equals(c.Name, n, StringComparison.OrdinalIgnoreCase)));
        foreach (var name in wantedCategories)
        {
            var category = new Category { Name = name, SortOrder = ++sortOrder, Tile = TileFor(name) };
            db.Categories.Add(category);
            // The new category also goes into the local list, so the CategoryId lookup below finds
            // it after the save gives it an id.
            categories.Add(category);
        }
        // Saved before the products so the new categories have ids for CategoryId to point at.
        await db.SaveChangesAsync(ct);

        var added = new List<(Product Product, decimal Stock)>();
        foreach (var s in missing)
        {
            // Only manufacturer barcodes are carried over. A POS store barcode is dropped and its
            // kind left null, so these products use no store barcode numbers. The category lookup
            // always finds a match, because every missing category was created above.
            var product = new Product
            {
                Name = s.Name,
                Barcode = s.Barcode is { } code && !code.StartsWith("POS", StringComparison.Ordinal)
                    ? code
                    : null,
                BarcodeKind = s.Barcode is null || s.Barcode.StartsWith("POS", StringComparison.Ordinal)
                    ? null
                    : BarcodeKind.Maker,
                CategoryId = categories.First(c => string.Equals(c.Name, s.Category, StringComparison.OrdinalIgnoreCase)).Id,
                Unit = s.Unit,
                Price = s.Price,
                Cost = s.Cost,
                StockQty = s.Stock,
                LowStockLevel = StartingLowStock,
            };
            db.Products.Add(product);
            added.Add((product, s.Stock));
        }
        // Saved first so each product has an id for its opening movement.
        await db.SaveChangesAsync(ct);

        // A product whose stock is 0 gets no opening movement.
        foreach (var (product, stock) in added.Where(a => a.Stock > 0))
            db.StockMovements.Add(Movement(product, MovementKind.In, stock, 0,
                "Opening stock", "Development test products", null, "Test products", counterId, DateTime.UtcNow));
        await db.SaveChangesAsync(ct);
        return added.Count;
    }

    // True when it put sample data in. False when the shop was not empty.
    public static async Task<bool> SeedAsync(PosDbContext db, int counterId, CancellationToken ct = default,
        DateTimeOffset? now = null)
    {
        const int StartingLowStock = 8;

        // The shop counts as empty only when all four tables are empty. One row in any of them
        // returns false before anything is written.
        var notEmpty = await db.Products.AnyAsync(ct) ||
                       await db.Store.AnyAsync(ct) ||
                       await db.Counters.AnyAsync(ct) || await db.Cashiers.AnyAsync(ct);
        if (notEmpty) return false;

        // Everything below is interleaved with async work, so one call that
        // throws midway has already added half a shop to the database.
        // The startup probe treats "rows exist" as "seeded",
        // so that half-shop then sits there forever with no sample flag and no
        // way to remove it. Either all of it lands, or none of it does.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        db.Store.Add(new StoreSettings
        {
            Name = "Greenleaf Store",
            Address = "Unit 7, Market Road, Riverside",
            Phone = "010 5550 0100",
            ReceiptHeader1 = "Greenleaf Store",
            ReceiptHeader2 = "Unit 7, Market Rd, Riverside",
            ReceiptHeader3 = "Tel 010 5550 0100",
            IsSampleData = true,
        });
        // The counter takes the caller's id instead of a generated one. Its NextBillSeq is one
        // past the sequence in the sample bill number below, so the next real bill follows it.
        db.Counters.Add(new Counter { Id = counterId, Name = "Counter 02", Number = SampleHistory.CounterNumber, NextBillSeq = SampleHistory.NextBillSeq, PaperMm = 80 });

        // Only the hash of each PIN is stored.
        foreach (var (name, pin) in SampleHistory.Cashiers)
            db.Cashiers.Add(new Cashier { Name = name, PinHash = PinHasher.Hash(pin) });

        var categories = CategoryOrder.Select((name, i) => new Category
            { Name = name, SortOrder = i + 1, Tile = TileFor(name) }).ToList();
        db.Categories.AddRange(categories);
        // Saved so the categories have ids before the products refer to them.
        await db.SaveChangesAsync(ct);
        var byName = categories.ToDictionary(c => c.Name);

        var products = new Dictionary<string, Product>();
        foreach (var s in Products)
        {
            var product = new Product
            {
                Name = s.Name,
                Barcode = s.Barcode,
                BarcodeKind = s.Barcode is null
                    ? null
                    : s.Barcode.StartsWith("POS", StringComparison.Ordinal)
                        ? BarcodeKind.Store
                        : BarcodeKind.Maker,
                CategoryId = byName[s.Category].Id,
                Unit = s.Unit,
                Price = s.Price,
                Cost = s.Cost,
                StockQty = s.Stock,
                LowStockLevel = StartingLowStock,
            };
            db.Products.Add(product);
            products[s.Name] = product;
        }

        // Saved so that products have ids for the sale lines and stock movements.
        await db.SaveChangesAsync(ct);

        // Sample history is written against a fixed moment, so it is shifted
        // to five minutes before it is seeded.
        var shift = (now ?? DateTimeOffset.UtcNow) - SampleHistory.DesignNow - TimeSpan.FromMinutes(5);
        DateTime At(DateTimeOffset designTime) => (designTime + shift).UtcDateTime;

        var level = new Dictionary<string, decimal>();

        foreach (var s in Products)
        {
            // Opening stock is the final stock minus the sum of every history delta for that
            // product. A final 64 with deltas of -10 and +6 gives an opening of 68. A negative
            // result stops the seed, and because the transaction is never committed, nothing is
            // kept.
            var opening = s.Stock - SampleHistory.AllOldestFirst().Where(m => m.Product == s.Name).Sum(m => m.Delta);
            if (opening < 0)
                throw new InvalidOperationException($"Sample history takes {s.Name} below zero.");
            level[s.Name] = opening;

            // An opening of 0 writes no movement, but the running level still starts at 0.
            if (opening > 0)
                db.StockMovements.Add(Movement(products[s.Name], MovementKind.In, opening, 0,
                    "Opening stock", "Development sample data", null, "Sample data", counterId,
                    At(SampleHistory.DesignNow - SampleHistory.OpeningAge)));
        }

        var sale = new Sale
        {
            BillNo = SampleHistory.BillNo,
            CounterId = counterId,
            Cashier = "Sara Malik",
            CreatedAtUtc = At(SampleHistory.DesignNow),
            ReceiptPrintedAtUtc = At(SampleHistory.DesignNow),
        };
        // Each line takes the product's current price, so Amount is price times quantity.
        foreach (var (name, qty) in SampleHistory.BillLines)
        {
            var product = products[name];
            sale.Lines.Add(new SaleLine
            {
                ProductId = product.Id,
                NameSnapshot = product.Name,
                UnitPrice = product.Price,
                Qty = qty,
                Amount = product.Price * qty,
            });
        }
        // Total is the subtotal less a discount of 85, and the change is what is left of the
        // 12,000 cash received after that total.
        sale.Subtotal = sale.Lines.Sum(l => l.Amount);
        sale.Discount = SampleHistory.BillDiscount;
        sale.Total = sale.Subtotal - sale.Discount;
        sale.CashReceived = SampleHistory.BillCash;
        sale.Change = sale.CashReceived - sale.Total;
        db.Sales.Add(sale);
        // Saved here so sale.Id is set before the Sale movements below refer to it.
        await db.SaveChangesAsync(ct);

        // The ledger rebuilds each product from its opening stock, so these
        // rows follow on from it, oldest first.
        foreach (var m in SampleHistory.AllOldestFirst())
        {
            // The running level makes each movement's QtyBefore equal to the previous QtyAfter for
            // the same product.
            var before = level[m.Product];
            level[m.Product] = before + m.Delta;

            // Only movements of kind Sale are linked to the sample bill; all others have no sale
            // id.
            db.StockMovements.Add(Movement(products[m.Product], m.Kind, m.Delta, before, m.Reason, m.Note,
                m.Kind == MovementKind.Sale ? sale.Id : null,
                "Sara Malik", counterId, At(m.At)));
        }

        // The sample products already use store barcodes up to 125, so the
        // next one starts after them.
        var sequence = await db.StoreBarcodeSequence.SingleAsync(ct);
        sequence.NextValue = 126;

        await db.SaveChangesAsync(ct);
        // Reached only when every save above has succeeded. Until this commit, the whole seed can
        // still be rolled back.
        await tx.CommitAsync(ct);
        return true;
    }

    /// <summary>
    /// QtyAfter is always before plus delta, so a row with before 68 and delta -10 records 58.
    /// </summary>
    private static StockMovement Movement(Product product, MovementKind kind, decimal delta, decimal before,
        string reason, string? note, long? saleId, string user, int counterId, DateTime atUtc) => new()
    {
        ProductId = product.Id,
        Kind = kind,
        Delta = delta,
        QtyBefore = before,
        QtyAfter = before + delta,
        Reason = reason,
        Note = note,
        SaleId = saleId,
        UserName = user,
        CounterId = counterId,
        CreatedAtUtc = atUtc,
    };

    /// <summary>
    /// Barcode may be null, in which case the product has no barcode kind. Cost may also be null.
    /// </summary>
    public sealed record SampleProduct(string Name, string Category, string? Barcode, ProductUnit Unit, decimal Price,
        decimal? Cost, decimal Stock);
}
