/*
 * Rings a sale on BillingViewModel over the in-memory sample catalog, sales, receipts and session,
 * with no database. Adding the same product twice gives one line of quantity 2. Too little cash is
 * refused and stores nothing. Enough cash stores one sale with its total and change, prints that
 * bill, and lowers the catalog's stock by 2.
 */
using Pos.Core.Sales;
using Pos.Infrastructure;
using Pos.Infrastructure.Development;
using Pos.Infrastructure.Persistence;
using Pos.Presentation.Billing;
using Xunit;

namespace Pos.Tests.Jobs;

/// <summary>The Development sample stores: the counter rings a sale with no database behind it.</summary>
public class SampleStoreTests
{
    [Fact]
    public async Task A_sale_completes_through_SaleService_over_the_sample_catalog_and_sales()
    {
        var catalog = new SampleCatalog();
        // The sales store is built over the catalog, which is how a stored sale lowers the stock
        // read back at the end.
        var sales = new SampleSales(catalog);
        var printer = new SampleReceipts();
        var billing = new BillingViewModel(catalog,
            new SaleService(sales, printer, new SampleSessionContext(), new CounterIdentity(2), new SystemClock()));
        await billing.ActivateAsync();
        var pepsi = (await catalog.ListAsync()).Single(p => p.Name == "Pepsi 1.5 L");

        billing.SearchText = "Pepsi 1.5";
        billing.AddFirstResultCommand.Execute(null);
        billing.SearchText = "Pepsi 1.5";
        billing.AddFirstResultCommand.Execute(null);
        billing.CashText = "1";
        await billing.CompleteCommand.ExecuteAsync(null);
        Assert.NotNull(billing.CashError);
        Assert.Empty(sales.Sales);

        billing.CashText = "1000";
        await billing.CompleteCommand.ExecuteAsync(null);
        var sale = Assert.Single(sales.Sales);
        // With a price p, the total is 2p and the change is 1000 minus 2p.
        Assert.Equal((2, pepsi.Price * 2, 1000m - pepsi.Price * 2), (sale.Lines.Single().Qty, sale.Total, sale.Change));
        Assert.StartsWith($"Bill #{sale.BillNo} saved", billing.LastSaleText);
        Assert.Equal([sale.BillNo], printer.PrintedBills);
        Assert.Equal(pepsi.StockQty - 2, (await catalog.ListAsync()).Single(p => p.Id == pepsi.Id).StockQty);
    }
}
