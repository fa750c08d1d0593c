/*
 * Posts a goods receipt through GoodsReceiptStore on a migrated, seeded test database and reads it
 * back two ways. ExpiryStore reports the one line that carries a batch and an expiry, and
 * StockLedger history shows one purchase movement per line. Migration, seeding and saving the
 * supplier come first, because the receipt refers to the seeded counter and product and to the
 * supplier's generated Id.
 */
using Microsoft.EntityFrameworkCore;
using Pos.Core.Audit;
using Pos.Core.Inventory;
using Pos.Core.Suppliers;
using Pos.Infrastructure.Persistence;
using Xunit;

namespace Pos.Tests.Infrastructure;

public class ReceivingTests
{
    [Fact]
    public async Task A_posted_receipt_with_an_expiry_date_shows_in_the_expiry_batches_and_the_stock_history()
    {
        await using var database = await TestDatabase.CreateAsync();
        var options = PosDb.Options(database.ConnectionString);
        await using var db = new PosDbContext(options);
        await db.Database.MigrateAsync();
        // Seeding for counter 2 matches the receipt's CounterId, and the history later names that
        // counter as Counter 02.
        await DevelopmentSeed.SeedAsync(db, counterId: 2);
        var supplier = new Supplier { Code = "S1", Name = "Punjab Dairy", Terms = PaymentTerms.Cash, CreatedBy = "Ayesha Khan" };
        db.Suppliers.Add(supplier);
        await db.SaveChangesAsync();
        // The product is read untracked before posting, so its StockQty is the level the receipt
        // adds to.
        var milk = await db.Products.AsNoTracking().OrderBy(p => p.Id).FirstAsync();
        var expiry = new DateOnly(2027, 3, 31);
        // Line one is 2 packs of 6, giving StockQty 12 with a batch and an expiry; line two is 1
        // unit with neither, so only one expiry batch is expected.
        var receipt = new GoodsReceipt
        {
            ClientKey = Guid.NewGuid(), SupplierId = supplier.Id, CounterId = 2, Total = 1200,
            CreatedBy = "Ayesha Khan", PostedBy = "Ayesha Khan", PostedAtUtc = DateTime.UtcNow,
            Lines =
            [
                new() { LineNo = 1, ProductId = milk.Id, NameSnapshot = milk.Name, Qty = 2, PackSize = 6, Cost = 600,
                        Amount = 1200, StockQty = 12, BatchNo = "B-7", ExpiryDate = expiry },
                new() { LineNo = 2, ProductId = milk.Id, NameSnapshot = milk.Name, Qty = 1, StockQty = 1 },
            ],
        };
        var audit = new AuditEvent { Entity = "goods_receipt", EntityId = "", Action = "post", Summary = "Received", UserName = "Ayesha Khan", CounterId = 2 };

        var outcome = await new GoodsReceiptStore(options).PostAsync(receipt, supplier.Name, [], audit, paidNow: null);

        var posted = Assert.IsType<ReceiptOutcome.Done>(outcome).Receipt;
        var (_, batches) = await new ExpiryStore(options).LoadAsync();
        var batch = Assert.Single(batches);
        Assert.Equal((milk.Id, "B-7", expiry, 12, posted.ReceiptNo, "Punjab Dairy", supplier.Id),
            (batch.ProductId, batch.BatchNo, batch.Expiry, batch.Received, batch.ReceiptNo, batch.SupplierName, batch.SupplierId));

        var history = await new StockLedger(options).HistoryAsync(DateTime.UtcNow.AddMinutes(-5));
        var received = history.Where(m => m.Kind == MovementKind.Purchase && m.Reason == GoodsReceiptStore.Received).ToList();
        Assert.Equal([12m, 1m], received.Select(m => m.Delta).Order().Reverse());
        Assert.All(received, m => Assert.Equal(("Counter 02", "Ayesha Khan", milk.Name), (m.CounterName, m.UserName, m.ProductName)));
        // The later movement ends at the starting stock plus 12 plus 1, hence plus 13.
        Assert.Equal(milk.StockQty + 13, received.Max(m => m.QtyAfter));
    }
}
