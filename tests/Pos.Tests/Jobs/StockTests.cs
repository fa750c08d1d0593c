/*
 * Drives the stock screens end to end against a fresh TestShop per test. Each test signs in, seeds
 * data through the core services, then works the view models as a user would and checks both the
 * screen state and the rows written to the database. Screen handlers finish after their commands
 * return, so each such step is followed by Until, which polls a condition. AddTeaAsync is the
 * shared seed for the label, adjustment and expiry tests, while the product test builds its items
 * through the form. Only the expiry test injects a TestClock, so that it can move time forward
 * after receiving stock.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Pos.Core.Catalog;
using Pos.Core.Inventory;
using Pos.Core.Labels;
using Pos.Core.Settings;
using Pos.Core.Suppliers;
using Pos.Infrastructure.Printing;
using Pos.Presentation.Inventory;
using Pos.Presentation.Products;
using Xunit;

namespace Pos.Tests.Jobs;

/// <summary>Products, shelf labels, stock adjustments and expiry, each run from its screen.</summary>
public class StockTests
{
    /// <summary>
    /// These are the barcodes the tests save and then look up. The first is reused later to trigger
    /// the duplicate-barcode error.
    /// </summary>
    private const string Panadol = "5901234123457", Tapal = "4006381333931";

    /// <summary>Waits for what an async-void screen handler (a form closing, a reload) finishes.</summary>
    private static async Task Until(Func<bool> done)
    {
        // Polls every 25 ms for at most 200 tries, roughly five seconds. It then asserts once
        // more, so a condition that never comes true fails the test instead of hanging it.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    /// <summary>Signs the owner in and saves one product through the catalog, in a category of its own.</summary>
    private static async Task<int> AddTeaAsync(TestShop shop, string opening, bool trackExpiry = false)
    {
        // The owner is signed in before any service call. The cast to CategoryResult.Saved throws
        // if adding the category returns any other result, which stops the test early.
        await shop.SignInOwnerAsync();
        var category = (CategoryResult.Saved)await shop.Get<ICategoryAdmin>().AddAsync("Tea");
        // Opening stock is passed as text, as the form would send it. "0" creates the product with
        // nothing on hand, and "10" gives the adjustment test a starting quantity.
        var saved = await shop.Get<IProductCatalog>().SaveAsync(new ProductDraft
        {
            Name = "Tapal Danedar", Barcode = Tapal, CategoryId = category.Category.Id, PriceText = "450",
            OpeningStockText = opening, TrackExpiry = trackExpiry,
        }, null);
        // Assert.IsType both checks and casts the result, so a refused save fails here and reports
        // the actual result type.
        return Assert.IsType<SaveProductResult.Saved>(saved).Product.Id;
    }

    [Fact]
    public async Task Products_are_added_with_opening_stock_and_packs_edited_and_given_store_barcodes()
    {
        await using var shop = await TestShop.CreateAsync();
        await shop.SignInOwnerAsync();
        // The test saves the store info and the pharmacy business type before opening the Products
        // module. It then expects the form to show the units tab.
        await shop.Get<IStoreSetup>().SaveInfoAsync(new StoreInfo("Shifa Pharmacy", "0300 1234567", ["Mall Road, Lahore"], []));
        Assert.True(await shop.Get<IBusinessProfileStore>().SaveTypeAsync("pharmacy"));
        var products = shop.Module<ProductsViewModel>();
        await products.ActivateAsync();

        // AddCommand opens a new form in products.Form, and the null-forgiving reads below rely on
        // it having opened.
        await products.AddCommand.ExecuteAsync(null);
        var form = products.Form!;
        Assert.True(form.ShowUnitsTab);
        // Adding a category from the form opens an inline name entry. Confirming it is expected to
        // close the entry (NameEntry becomes null) and select the new category as the form's
        // CategoryId.
        form.AddCategoryCommand.Execute(null);
        form.NameEntry!.Name = "Pain relief";
        await form.NameEntry.ConfirmCommand.ExecuteAsync(null);
        Assert.Null(form.NameEntry);
        Assert.Equal("Pain relief", form.Categories.Single(c => c.Id == form.CategoryId).Name);
        (form.Name, form.Barcode, form.StripsText, form.PerStripText, form.BoxPriceText, form.OpeningStockText) =
            ("Panadol 500mg", Panadol, "10", "10", "300", "250");
        // Worked example: 10 strips of 10 tablets make a box of 100. The opening stock of 250 is
        // counted in tablets, the smallest unit.
        Assert.Equal("Adds 250 tablets as Opening stock.", form.OpeningStockHint);
        await form.SaveCommand.ExecuteAsync(null);
        await Until(() => products.SelectedRow?.Name == "Panadol 500mg");
        // Stock and price are both in tablets. A box at 300 over 100 tablets gives 3 per tablet.
        Assert.Equal((250m, 3m), (products.SelectedRow!.StockQty, products.SelectedRow.Price));

        // Editing loads the saved pack layout back into the form, so strips and box price read as
        // they were entered.
        await products.EditCommand.ExecuteAsync(null);
        form = products.Form!;
        Assert.Equal(("Edit product", "10", "300"), (form.Title, form.StripsText, form.BoxPriceText));
        // Raising the box price to 400 moves the tablet price to 4. Until waits for the form to
        // close and the list to reload with the new price.
        form.BoxPriceText = "400";
        await form.SaveCommand.ExecuteAsync(null);
        await Until(() => products.Form is null && products.SelectedRow?.Price == 4m);

        // A second product that reuses the first one's barcode must be refused. The form stays
        // open, showing a BarcodeError that names the product already holding it.
        await products.AddCommand.ExecuteAsync(null);
        form = products.Form!;
        (form.Name, form.Barcode, form.CategoryId, form.PriceText) = ("Brufen 400mg", Panadol, products.SelectedRow!.CategoryId, "90");
        await form.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Already used by Panadol 500mg", form.BarcodeError);
        Assert.Same(form, products.Form);
        // After the barcode is cleared, generating one gives a store barcode, which the saved row
        // then reports through IsStoreBarcode.
        form.Barcode = "";
        await form.GenerateBarcodeCommand.ExecuteAsync(null);
        Assert.True(form.IsStoreBarcode);
        await form.SaveCommand.ExecuteAsync(null);
        await Until(() => products.SelectedRow?.Name == "Brufen 400mg");
        Assert.True(products.SelectedRow!.IsStoreBarcode);

        // Reading the database directly confirms what the screen shows: the first product keeps a
        // maker barcode and the second the generated store one.
        await using var db = shop.Db();
        var rows = await db.Products.Include(p => p.Packs).OrderBy(p => p.Id).ToListAsync();
        Assert.Equal([(Panadol, BarcodeKind.Maker), (form.Barcode, BarcodeKind.Store)],
            rows.Select(p => (p.Barcode!, p.BarcodeKind!.Value)));
        // The packs derive from the edited box price. The tablet is 1 at 4, the strip is 10
        // tablets at 10 × 4 = 40, and the box is 100 tablets at 400.
        Assert.Equal([("Tablet", 1, 4m), ("Strip", 10, 40m), ("Box", 100, 400m)],
            rows[0].Packs.OrderBy(k => k.Tablets).Select(k => (k.Name, k.Tablets, k.Price)));
        // SingleAsync proves that exactly one stock movement was written, the opening 250. Neither
        // the edit nor the second product added another.
        var opening = await db.StockMovements.SingleAsync();
        Assert.Equal((rows[0].Id, 250m, StockReasons.Opening), (opening.ProductId, opening.Delta, opening.Reason));
    }

    [Fact]
    public async Task Shelf_labels_print_in_the_saved_language_and_a_job_can_be_cancelled()
    {
        await using var shop = await TestShop.CreateAsync();
        var productId = await AddTeaAsync(shop, "0");
        var setup = shop.Get<ILabelPrinterSetup>();
        // The printer setup is a record copied with only the language changed to ZPL, so the job
        // text checked below is in that language.
        await setup.SaveAsync(await setup.GetAsync() with { Language = LabelLanguage.Zpl });
        var products = shop.Module<ProductsViewModel>();
        await products.ActivateAsync();
        var queue = products.LabelQueue!;
        // The module's queue is the same LabelPrintQueue instance the shop hands out, so the
        // events and status seen here belong to the shared queue.
        Assert.Same(shop.Get<LabelPrintQueue>(), queue);
        var ended = new List<LabelJobItem>();
        // Collecting ended jobs lets Until wait on a count rather than on the print command, which
        // returns before the job finishes.
        queue.JobEnded += (_, job) => ended.Add(job);

        // Selects the only product and opens the labels dialog for it. It checks that the dialog
        // defaults to the test shop's label printer before setting the quantity.
        async Task<PrintLabelsViewModel> OpenAsync(string quantity)
        {
            products.SelectedRow = products.Rows.Single();
            await products.LabelsCommand.ExecuteAsync(null);
            var labels = products.Labels!;
            Assert.Equal(TestShop.LabelPrinterName, labels.SelectedPrinter?.Name);
            labels.QuantityText = quantity;
            return labels;
        }

        // A quantity of 0 is rejected: the dialog shows an error, and Print cannot run until the
        // quantity is valid.
        var labels = await OpenAsync("0");
        Assert.NotNull(labels.QuantityError);
        Assert.False(labels.PrintCommand.CanExecute(null));
        labels.QuantityText = "3";
        // Print closes the dialog and hands the job to the queue. Completion is awaited through
        // JobEnded.
        labels.PrintCommand.Execute(null);
        await Until(() => ended.Count == 1);
        Assert.Null(products.Labels);
        Assert.Equal("Printed 3 labels.", queue.ResultText);
        // The text captured by the fake printer shows that the job carried the product name and
        // the quantity of 3.
        var zpl = shop.Printer.TextSentTo(TestShop.LabelPrinterName);
        Assert.StartsWith("^XA", zpl);
        Assert.Contains("^FDTapal Danedar^FS", zpl);
        Assert.Contains("^PQ3", zpl);

        // With the spooler offline, the second job pauses instead of printing. Cancelling it then
        // reports that none of its 5 labels printed.
        shop.Printer.State = SpoolerState.Offline;
        (await OpenAsync("5")).PrintCommand.Execute(null);
        await Until(() => queue.IsPaused);
        await queue.CancelCommand.ExecuteAsync(null);
        Assert.Equal("Cancelled after 0 of 5 labels.", queue.ResultText);

        // Both jobs are stored. The first is Done with 3 of 3 confirmed, and the second is
        // Cancelled with 0 of 5.
        await using var db = shop.Db();
        var jobs = await db.LabelJobs.OrderBy(j => j.Id).ToListAsync();
        Assert.Equal([(productId, Tapal, 3, 3, LabelJobStatus.Done), (productId, Tapal, 5, 0, LabelJobStatus.Cancelled)],
            jobs.Select(j => (j.ProductId, j.Barcode, j.Requested, j.ConfirmedPrinted, j.Status)));
    }

    [Fact]
    public async Task Stock_is_adjusted_up_and_down_with_a_reason_and_the_history_shows_both()
    {
        await using var shop = await TestShop.CreateAsync();
        // Starting with 10 on hand, the count line expects the product to be neither low nor out
        // of stock.
        await AddTeaAsync(shop, "10");
        var inventory = shop.Module<InventoryViewModel>();
        await inventory.ActivateAsync();
        Assert.Equal("1 products · 0 low stock · 0 out of stock", inventory.CountText);

        // Runs one adjustment through the dialog: select the row, open the dialog, choose in or
        // out, enter quantity and reason, then save.
        async Task AdjustAsync(Direction direction, string quantity, string reason)
        {
            inventory.SelectedRow = inventory.Rows.Single();
            inventory.AdjustCommand.Execute(null);
            var dialog = inventory.Dialog!;
            dialog.ChooseDirectionCommand.Execute(direction);
            (dialog.QuantityText, dialog.Reason) = (quantity, reason);
            await dialog.SaveCommand.ExecuteAsync(null);
        }

        // Adding 5 takes the stock from 10 to 15.
        await AdjustAsync(Direction.In, "5", "New stock received");
        await Until(() => inventory.Dialog is null && inventory.Rows.Single().StockQty == 15);

        // Removing 20 is more than the 15 on hand. The dialog stays open with the OnlyInStock(15)
        // error, and removing 3 instead leaves 12.
        await AdjustAsync(Direction.Out, "20", "Damaged");
        var refused = inventory.Dialog!;
        Assert.Equal(AdjustmentRules.OnlyInStock(15), refused.QuantityError);
        refused.QuantityText = "3";
        await refused.SaveCommand.ExecuteAsync(null);
        await Until(() => inventory.Dialog is null && inventory.Rows.Single().StockQty == 12);

        // History lists newest first, each row with the stock after it: opening 10, +5 to 15, then
        // −3 to 12. The minus in the expected text is not an ASCII hyphen.
        inventory.ShowTabCommand.Execute(InventoryTab.History);
        Assert.Equal([("Stock out", "−3", "Damaged", "12"), ("Stock in", "+5", "New stock received", "15"), ("Stock in", "+10", StockReasons.Opening, "10")],
            inventory.HistoryRows.Select(r => (r.MovementLabel, r.Quantity, r.Reason, r.StockAfter)));
    }

    [Fact]
    public async Task Received_stock_past_or_near_its_expiry_shows_in_the_expiry_list()
    {
        // The clock starts at the current time and is moved forward later, so the Day offsets
        // below are relative to its date.
        var clock = new TestClock(DateTimeOffset.Now);
        await using var shop = await TestShop.CreateAsync(clock: clock);
        var productId = await AddTeaAsync(shop, "0", trackExpiry: true);
        var supplier = await shop.Get<ISupplierDirectory>().SaveAsync(new SupplierDraft { Name = "Punjab Traders" }, null);
        var receipts = shop.Get<IGoodsReceipts>();
        // Day(n) formats the clock's date plus n days as dd/MM/yyyy in the invariant culture, the
        // text the receipt lines take.
        string Day(int days) => DateOnly.FromDateTime(clock.Now.DateTime).AddDays(days).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        ReceiptLineDraft Line(string qty, string expiry, string batch) =>
            new() { ProductId = productId, Name = "Tapal Danedar", QtyText = qty, CostText = "400", ExpiryText = expiry, BatchText = batch };
        // The draft has two batches: 6 pieces expiring yesterday and 12 expiring in 20 days.
        var draft = new ReceiptDraft
        {
            ClientKey = Guid.NewGuid(), SupplierId = Assert.IsType<SaveSupplierResult.Saved>(supplier).Supplier.Id,
            Lines = [Line("6", Day(-1), "B-1"), Line("12", Day(20), "B-2")],
        };

        // A line whose expiry has passed makes the whole receipt Invalid. The error map holds a
        // single line, keyed by the expiry field.
        var passed = Assert.IsType<ReceiptResult.Invalid>(await receipts.PostAsync(draft, []));
        Assert.Equal(GoodsReceiptRules.ExpiryPassed, passed.Errors.Lines.Values.Single()[ReceiptLineField.Expiry]);
        // Moving the first batch's expiry to day 2 lets the receipt post, with the second line
        // reused unchanged.
        Assert.IsType<ReceiptResult.Saved>(await receipts.PostAsync(draft with { Lines = [draft.Lines[0] with { ExpiryText = Day(2) }, draft.Lines[1]] }, []));

        // Ten days later, batch B-1 (day 2) is 8 days past and B-2 (day 20) is 10 days ahead,
        // which gives the texts checked below.
        clock.Now = clock.Now.AddDays(10);
        var inventory = shop.Module<InventoryViewModel>();
        await inventory.ActivateAsync();
        // The expiry tab is expected to show, and its count of 2 covers both batches.
        Assert.True(inventory.ShowExpiryTab);
        Assert.Equal("Expiry · 2", inventory.ExpiryTabText);
        var expiry = inventory.Expiry!;
        // The list opens on the Expired filter, and each chip shows the number of rows behind it.
        Assert.Equal(ExpiryFilter.Expired, expiry.Filter);
        Assert.Equal(["Expired · 1", "Expiring soon · 1", "All · 2"], expiry.Chips.Select(c => c.Text));
        var expired = Assert.Single(expiry.Rows);
        Assert.Equal(("Batch B-1", "Expired 8 days ago", "About 6 pieces"), (expired.Batch, expired.DaysText, expired.Quantity));
        // Switching to Soon leaves only the batch 10 days away.
        expiry.ChooseFilterCommand.Execute(ExpiryFilter.Soon);
        var soon = Assert.Single(expiry.Rows);
        Assert.Equal(("Batch B-2", "In 10 days", "About 12 pieces", ExpiryState.Soon), (soon.Batch, soon.DaysText, soon.Quantity, soon.State));
    }
}
