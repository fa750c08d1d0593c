/*
 * Drives the till's screens end to end on a TestShop, through view-model properties and commands
 * rather than direct service calls. OpenTillAsync seeds a named store with two products and a
 * signed-in owner. SellAsync rings up one fixed Rs 600 sale that several tests build on, and
 * StockAsync and Until read back the database and wait for work the screens do not await. Each
 * test creates and disposes its own shop; the collection runs its tests one at a time because the
 * UI language is program-wide.
 */
using Microsoft.EntityFrameworkCore;
using Pos.Core.Billing;
using Pos.Core.Catalog;
using Pos.Core.Localization;
using Pos.Core.Settings;
using Pos.Core.Suppliers;
using Pos.Presentation.Billing;
using Pos.Presentation.Sales;
using Pos.Presentation.Shell;
using Xunit;

namespace Pos.Tests.Jobs;

/// <summary>The till's jobs: sign-in, calculator, lookup, billing, returns at the till and sales. Runs
/// alone: the sign-in test switches the program-wide language to Urdu and back.</summary>
[CollectionDefinition(nameof(TillTests), DisableParallelization = true)]
[Collection(nameof(TillTests))]
public class TillTests
{
    /// <summary>
    /// The two barcodes the tests scan, search and check stock by.
    /// </summary>
    private const string Milk = "4006381333931", Tea = "5901234123457", StoreName = "Corner Mart";

    /// <summary>A shop named <see cref="StoreName"/> taking cash and bank, with milk (Rs 150, 20 in
    /// stock) and tea (Rs 300, 10 in stock), an owner signed in and the till loaded.</summary>
    private static async Task<TestShop> OpenTillAsync()
    {
        var shop = await TestShop.CreateAsync();
        var store = shop.Get<IStoreSetup>();
        // Only the store name is set; the other store fields stay empty.
        await store.SaveInfoAsync(new StoreInfo(StoreName, "", [], []));
        // Enables bank as a payment mode, which SellAsync's lookup of the Bank option depends on.
        await store.SavePreferencesAsync(PosPreferences.Default with { PaymentModes = "bank" });
        var catalog = shop.Get<IProductCatalog>();
        // IsType fails the test if adding the category returned anything but Saved.
        var category = Assert.IsType<CategoryResult.Saved>(await shop.Get<ICategoryAdmin>().AddAsync("Grocery")).Category.Id;
        // Price and opening stock go in as text because the draft takes them as text fields.
        foreach (var (name, barcode, price, stock) in new[] { ("Milk Pack", Milk, "150", "20"), ("Tea Box", Tea, "300", "10") })
            Assert.IsType<SaveProductResult.Saved>(await catalog.SaveAsync(new ProductDraft
            {
                Name = name, Barcode = barcode, CategoryId = category, PriceText = price, OpeningStockText = stock,
            }, null));
        await shop.SignInOwnerAsync();
        // Reloaded after the products exist and the owner is signed in, so the till starts with
        // both.
        await shop.Module<BillingViewModel>().ReloadAsync();
        return shop;
    }

    /// <summary>Two milk by scan and +, tea by search, Rs 200 cash and the rest by bank: Rs 600.</summary>
    private static async Task SellAsync(BillingViewModel billing)
    {
        // The scan adds one milk line and + on that first line raises it to two: 2 × 150 = 300,
        // plus tea at 300, makes 600. Cash 200 leaves 400 for bank. Stock then falls to 18 milk
        // and 9 tea.
        billing.OnScanned(Milk);
        billing.IncreaseCommand.Execute(billing.Lines[0]);
        billing.SearchText = "tea";
        billing.AddFirstResultCommand.Execute(null);
        billing.CashText = "200";
        // Single throws unless exactly one Bank option is offered.
        billing.AddPaymentCommand.Execute(billing.PaymentModeOptions.Single(o => o.Method == PaymentMethod.Bank));
        await billing.CompleteCommand.ExecuteAsync(null);
    }

    private static async Task<decimal> StockAsync(TestShop shop, string barcode)
    {
        await using var db = shop.Db();
        // SingleAsync throws if the barcode is missing or duplicated.
        return (await db.Products.SingleAsync(p => p.Barcode == barcode)).StockQty;
    }

    /// <summary>Waits for work the screen starts without awaiting it.</summary>
    private static async Task Until(Func<bool> done)
    {
        // Polls up to 200 times, 25 ms apart, about five seconds in all, then asserts so that a
        // timeout fails the test.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    [Fact]
    public async Task Sign_in_adds_the_first_cashier_checks_the_pin_saves_the_language_and_signs_out()
    {
        await using var shop = await TestShop.CreateAsync();
        var signIn = shop.Get<SignInViewModel>();
        var shell = shop.Get<ShellViewModel>();
        await signIn.LoadAsync();
        // A fresh database has no cashiers, so the screen opens in adding mode.
        Assert.True(signIn.IsAdding);

        (signIn.NewName, signIn.NewPin, signIn.ConfirmPin) = ("  ", "1234", "1234");
        await signIn.AddCashierCommand.ExecuteAsync(null);
        Assert.NotNull(signIn.NewNameError);
        signIn.NewName = "Ayesha Khan";
        await signIn.AddCashierCommand.ExecuteAsync(null);
        Assert.False(signIn.IsAdding);
        Assert.Equal("Ayesha Khan", Assert.Single(signIn.Cashiers).Name);

        // The PIN check starts without being awaited, so the test waits on Error before reading
        // it.
        foreach (var digit in "9999") signIn.TypeDigit(digit);
        await Until(() => signIn.Error is not null);
        Assert.Equal("Wrong PIN. Try again.", signIn.Error);
        Assert.False(shell.IsSignedIn);
        foreach (var digit in "1234") signIn.TypeDigit(digit);
        await Until(() => shell.IsSignedIn);
        Assert.Equal("Ayesha Khan", shell.CashierName);

        // The finally restores English even if an assertion fails, since the language is shared by
        // every test in the process.
        try
        {
            await shell.ToggleLanguageCommand.ExecuteAsync(null);
            Assert.True(L.IsUrdu);
            Assert.Equal("اکثر بکنے والی", shop.Module<BillingViewModel>().Chips[0].Label);
            Assert.Equal("5 میں سے 2", L.T("2 of 5"));
            // The chosen language is saved on the cashier's row.
            await using (var db = shop.Db())
                Assert.Equal(UiLanguage.Urdu, (await db.Cashiers.SingleAsync()).Language);
        }
        finally { L.SetLanguage(UiLanguage.English); }

        await shell.SignOutCommand.ExecuteAsync(null);
        Assert.False(shell.IsSignedIn);
        // With a cashier already on file, signing out returns to picking a cashier, not adding
        // one.
        Assert.False(signIn.IsAdding);
    }

    [Fact]
    public async Task Calculator_works_out_a_sum_typed_key_by_key()
    {
        await using var shop = await TestShop.CreateAsync();
        await shop.SignInOwnerAsync();
        var shell = shop.Get<ShellViewModel>();
        shell.ToggleCalculatorCommand.Execute(null);
        Assert.True(shell.IsCalculatorOpen);

        var calculator = shell.Calculator;
        // Dividing by zero sets HasProblem, and C clears it before the next sum.
        foreach (var key in new[] { "5", "/", "0" }) calculator.PressCommand.Execute(key);
        Assert.True(calculator.HasProblem);
        calculator.PressCommand.Execute("C");
        // 1250 × 2 = 2500, plus 100 gives 2600, shown with a thousands separator. The history
        // keeps the whole expression and its result.
        foreach (var key in new[] { "1", "2", "5", "0", "×", "2", "+", "1", "0", "0", "=" }) calculator.PressCommand.Execute(key);
        Assert.Equal("2,600", calculator.ResultText);
        Assert.Equal("1,250 × 2 + 100 = 2,600", calculator.History[0]);
    }

    [Fact]
    public async Task Lookup_finds_a_product_and_adds_it_to_the_bill()
    {
        await using var shop = await OpenTillAsync();
        var shell = shop.Get<ShellViewModel>();
        // The lookup is attached explicitly with the catalog, expiry and business profile
        // services.
        shell.AttachLookup(shop.Get<IProductCatalog>(), shop.Get<Pos.Core.Inventory.IExpiry>(), shop.Get<IBusinessProfileStore>());
        await shell.OpenLookupAsync();
        var lookup = Assert.IsType<ProductLookupViewModel>(shell.Lookup);

        lookup.SearchText = "coffee";
        Assert.Empty(lookup.Rows);
        Assert.Equal("No product matches “coffee”.", lookup.EmptyText);
        lookup.SearchText = "tea";
        Assert.Equal("Tea Box", Assert.Single(lookup.Rows).Name);
        // With one row, Choose adds that product to the bill and closes the lookup.
        lookup.ChooseCommand.Execute(null);

        Assert.False(shell.IsLookupOpen);
        Assert.Equal("Tea Box", Assert.Single(shop.Module<BillingViewModel>().Lines).Line.Name);
    }

    [Fact]
    public async Task Billing_scans_searches_splits_the_payment_saves_and_prints()
    {
        await using var shop = await OpenTillAsync();
        var billing = shop.Module<BillingViewModel>();
        // Completing an empty bill only sets the message and saves nothing.
        await billing.CompleteCommand.ExecuteAsync(null);
        Assert.Equal(BillingRules.BillEmpty, billing.BillMessage);

        // Captured before the sale; after completion the till moves on to the next bill number.
        var billNo = billing.BillNoText;
        await SellAsync(billing);
        Assert.Null(billing.SaleError);
        Assert.Empty(billing.Lines);
        Assert.NotEqual(billNo, billing.BillNoText);

        await using (var db = shop.Db())
        {
            var sale = await db.Sales.Include(s => s.Lines).Include(s => s.Payments).SingleAsync();
            // The screen shows the stored BillNo with "Bill #" in front.
            Assert.Equal(billNo, "Bill #" + sale.BillNo);
            Assert.Equal((600m, 200m, 400m), (sale.Total, sale.CashReceived, sale.OtherPaid));
            // Lines and payments are ordered before comparing, so the check does not depend on
            // storage order.
            Assert.Equal([("Milk Pack", 2m), ("Tea Box", 1m)], sale.Lines.OrderBy(l => l.NameSnapshot).Select(l => (l.NameSnapshot, l.Qty)));
            Assert.Equal([(PaymentMethod.Cash, 200m), (PaymentMethod.Bank, 400m)],
                sale.Payments.OrderBy(p => p.LineNo).Select(p => (p.Method, p.Amount)));
        }
        // 20 − 2 = 18 milk and 10 − 1 = 9 tea.
        Assert.Equal((18m, 9m), (await StockAsync(shop, Milk), await StockAsync(shop, Tea)));
        var receipt = shop.Printer.TextSentTo(TestShop.ReceiptPrinterName);
        Assert.All(new[] { StoreName, "Milk Pack", "Tea Box", "600" }, text => Assert.Contains(text, receipt));
    }

    [Fact]
    public async Task Return_at_the_till_refunds_an_item_and_an_exchange_uses_the_credit()
    {
        await using var shop = await OpenTillAsync();
        var billing = shop.Module<BillingViewModel>();
        await SellAsync(billing);
        string billNo;
        await using (var db = shop.Db()) billNo = (await db.Sales.SingleAsync()).BillNo;

        // Enter is pressed twice on the bill number; the dialog then opens without being awaited,
        // hence the Until.
        async Task<ReturnItemsViewModel> OpenReturnAsync()
        {
            await billing.OpenReturnCommand.ExecuteAsync(null);
            var find = billing.FindBill!;
            find.SearchText = billNo;
            await find.EnterAsync();
            await find.EnterAsync();
            await Until(() => billing.ReturnDialog is not null);
            return billing.ReturnDialog!;
        }

        var dialog = await OpenReturnAsync();
        // Refund stays disabled until at least one quantity is raised.
        Assert.False(dialog.RefundCommand.CanExecute(null));
        // Returning one tea refunds its price, 300.
        dialog.Rows.Single(r => r.Line.Name == "Tea Box").IncreaseCommand.Execute(null);
        await dialog.RefundCommand.ExecuteAsync(null);
        Assert.Null(billing.ReturnDialog);
        await using (var db = shop.Db())
            Assert.Equal(300m, (await db.Returns.SingleAsync()).RefundTotal);
        // The tile's stock goes from 9 back to 10 asynchronously, so the test polls for it.
        await Until(() => billing.Tiles.Single(t => t.Product.Barcode == Tea).Product.StockQty == 10m);
        Assert.Contains(shop.Printer.Sent, s => s.Document.StartsWith("Return"));

        dialog = await OpenReturnAsync();
        // One milk taken back as an exchange becomes 150 of credit on the bill.
        dialog.Rows.Single(r => r.Line.Name == "Milk Pack").IncreaseCommand.Execute(null);
        dialog.ExchangeCommand.Execute(null);
        Assert.Equal(150m, billing.Credit);
        billing.OnScanned(Tea);
        // Tea at 300 less the 150 credit leaves 150 due.
        Assert.Equal(150m, billing.Due);
        billing.CashText = "150";
        await billing.CompleteCommand.ExecuteAsync(null);
        Assert.Null(billing.SaleError);
        await using (var db = shop.Db())
        {
            var exchange = await db.Returns.SingleAsync(r => r.ExchangeSaleId != null);
            Assert.Equal(150m, (await db.Sales.SingleAsync(s => s.Id == exchange.ExchangeSaleId)).ReturnCredit);
        }
        // Milk is 18 + 1 returned = 19. Tea is 9 + 1 refunded − 1 sold in the exchange = 9.
        Assert.Equal((19m, 9m), (await StockAsync(shop, Milk), await StockAsync(shop, Tea)));

        // Two days on, a blank search lists no bill of today; the number still finds the first one.
        await using (var db = shop.Db())
            await db.Sales.ExecuteUpdateAsync(s => s.SetProperty(x => x.CreatedAtUtc, x => x.CreatedAtUtc.AddDays(-2)));
        // Every sale is now two days old, so the blank search's list of today's bills is empty.
        await billing.OpenReturnCommand.ExecuteAsync(null);
        var find = billing.FindBill!;
        Assert.Equal((0, "No bills today yet."), (find.Results.Count, find.Message));
        find.SearchText = billNo;
        await find.EnterAsync();
        // A number search finds the bill whatever its date; result text is the number with a
        // leading "#".
        Assert.Equal("#" + billNo, Assert.Single(find.Results).BillText);
    }

    [Fact]
    public async Task Sales_lists_the_period_shows_a_bill_and_reprints_it()
    {
        await using var shop = await OpenTillAsync();
        await SellAsync(shop.Module<BillingViewModel>());
        var sales = shop.Module<SalesViewModel>();
        await sales.ActivateAsync();

        var row = Assert.Single(sales.Rows);
        // With no returns in the period, sales and net are both 600.
        Assert.Equal(("600", "600"), (sales.SalesText, sales.NetText));
        // Per-mode totals split as cash 200 and bank 400.
        Assert.Equal([new ModeTotal("Cash", "200"), new ModeTotal("Bank transfer", "400")], sales.ModeTotals);
        await sales.ViewDetailsCommand.ExecuteAsync(row);
        var details = sales.Details!;
        Assert.Equal(2, details.Lines.Count);
        Assert.Equal("600", details.TotalText);

        // Counted before the reprint, so exactly one new document is expected.
        var printed = shop.Printer.Sent.Count;
        await details.ReprintCommand.ExecuteAsync(null);
        Assert.False(details.ReprintFailed);
        Assert.Equal(printed + 1, shop.Printer.Sent.Count);
        // The reprint is named "Receipt " plus the bill text without its leading character.
        Assert.Equal("Receipt " + row.BillText[1..], shop.Printer.Sent[^1].Document);

        details.CloseCommand.Execute(null);
        // A number no bill contains. The list filters asynchronously, so the test waits for it to
        // empty.
        sales.SearchText = "99-9999999";
        await Until(() => sales.Rows.Count == 0);
        Assert.StartsWith("No bill number contains", sales.EmptyText);
    }
}
