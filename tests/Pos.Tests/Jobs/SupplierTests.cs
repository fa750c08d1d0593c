/*
 * Exercises the Suppliers module through SuppliersViewModel and the forms and dialogs it opens:
 * adding and editing suppliers, posting and reversing goods receipts, supplier returns, payments
 * and the account statement. Tests that need stock share StockedShopAsync, which signs in, creates
 * two products and one supplier. The return and statement tests then post the same receipt through
 * PostReceiptAsync, while the receipt test posts it step by step. Every stock and balance figure
 * traces from that receipt: 10 tablets at 50 plus 5 soap at 20, Rs 600. Stock is read back through
 * the catalog and balances through the money owed page, and dialog changes are awaited with Until.
 */
using Microsoft.EntityFrameworkCore;
using Pos.Core.Catalog;
using Pos.Core.Suppliers;
using Pos.Presentation.Inventory;
using Pos.Presentation.Suppliers;
using Xunit;

namespace Pos.Tests.Jobs;

/// <summary>The Suppliers module's jobs, each walked from SuppliersViewModel and the dialogs it opens.</summary>
public class SupplierTests
{
    [Fact]
    public async Task Supplier_added_with_an_opening_balance_then_edited_and_a_near_duplicate_warns()
    {
        await using var shop = await TestShop.CreateAsync();
        await shop.SignInOwnerAsync();
        var vm = shop.Module<SuppliersViewModel>();
        await vm.ActivateAsync();

        vm.AddCommand.Execute(null);
        var form = vm.Form!;
        Assert.True(form.ShowOpening);
        // Saving with no name keeps the form open and shows the NameRequired error.
        await form.SaveCommand.ExecuteAsync(null);
        Assert.Equal(SupplierRules.NameRequired, form.NameError);
        form.Name = "Star Traders";
        form.Mobile = "0300 1234567";
        // Credit terms are expected to read "Credit, 30 days". The opening text "2,500", with its
        // thousands separator, becomes the supplier's money owed balance of Rs 2,500.
        form.ChooseTermsCommand.Execute(PaymentTerms.Credit);
        form.OpeningText = "2,500";
        await form.SaveCommand.ExecuteAsync(null);
        // Waits for the form to close, the new supplier to be selected, and the money owed page to
        // list its opening balance.
        await Until(() => vm.Form is null && vm.SelectedRow is not null && vm.MoneyOwed!.Rows.Count == 1);
        // S-0001 is the code the first supplier receives.
        Assert.Equal(("S-0001", "Star Traders", "Credit, 30 days"), (vm.SelectedRow!.Code, vm.SelectedRow.Name, vm.SelectedRow.TermsText));
        Assert.Equal("Rs 2,500", vm.MoneyOwed!.Rows[0].Balance);

        // Editing the selected supplier and saving a city reloads the row with the new value.
        await vm.EditCommand.ExecuteAsync(vm.SelectedRow);
        vm.Form!.City = "Lahore";
        await vm.Form.SaveCommand.ExecuteAsync(null);
        await Until(() => vm.Form is null && vm.SelectedRow?.City == "Lahore");

        vm.AddCommand.Execute(null);
        form = vm.Form!;
        // "Star-Traders ", with a hyphen and a trailing space, is flagged as the same name as
        // S-0001. The first save only warns and relabels the button, and the second save adds it
        // as a separate supplier.
        form.Name = "Star-Traders ";
        await form.SaveCommand.ExecuteAsync(null);
        Assert.Contains("Star Traders (S-0001) has the same name", form.DuplicateWarning);
        Assert.Equal("Save anyway", form.SaveLabel);
        Assert.NotNull(vm.Form);
        await form.SaveCommand.ExecuteAsync(null);
        await Until(() => vm.Form is null && vm.Rows.Count == 2);

        await using var db = shop.Db();
        // The stored row confirms the edited city and the 30 credit days behind the terms text.
        // UpdatedBy holds the name expected for the signed-in owner.
        var stored = await db.Suppliers.SingleAsync(s => s.Code == "S-0001");
        Assert.Equal(("Lahore", 30, "Ayesha Khan"), (stored.City, stored.CreditDays, stored.UpdatedBy));
    }

    [Fact]
    public async Task Goods_received_with_two_lines_post_then_reverse_and_a_draft_saves_and_deletes()
    {
        await using var shop = await TestShop.CreateAsync();
        var (vm, supplier, tablets, soap) = await StockedShopAsync(shop);

        await vm.ReceiveFromCommand.ExecuteAsync(vm.Rows.Single());
        var editor = vm.Editor!;
        // A receipt with no lines is refused with NoLines before anything is filled in.
        await editor.SaveCommand.ExecuteAsync(null);
        Assert.Equal(GoodsReceiptRules.NoLines, editor.LinesError);
        await FillReceiptAsync(vm, editor);
        await editor.SaveCommand.ExecuteAsync(null);
        await Until(() => vm.Editor is null && vm.Receipts!.SelectedRow is not null);

        // Posting the Rs 600 receipt adds 10 tablets and 5 soap and puts 600 on the supplier's
        // account. It also sets each product's cost to the unit cost on its line, 50 and 20.
        var row = vm.Receipts!.SelectedRow!;
        Assert.Equal((ReceiptStatus.Posted, "600", "INV-1"), (row.Status, row.Total, row.Invoice));
        Assert.Equal((10m, 5m), await StockAsync(shop, tablets, soap));
        Assert.Equal(600m, await BalanceAsync(vm, supplier));
        var catalog = shop.Get<IProductCatalog>();
        Assert.Equal((50m, 20m), ((await catalog.GetAsync(tablets))!.Cost, (await catalog.GetAsync(soap))!.Cost));

        await vm.OpenReceiptCommand.ExecuteAsync(row);
        var details = vm.Details!;
        // The tablet line's expiry text is built from batch B7 and the 31/12/2030 entered in
        // FillReceiptAsync.
        Assert.Equal("Batch B7 · expires 31 Dec 2030", details.Lines.Single(l => l.Name == "Panadol").Expiry);
        // Reversing needs a reason. The first confirm fails with ReasonRequired, and the second
        // takes stock and balance back to zero.
        details.StartReverseCommand.Execute(null);
        await details.ConfirmReverseCommand.ExecuteAsync(null);
        Assert.Equal(GoodsReceiptRules.ReasonRequired, details.ReverseError);
        details.ReasonText = "Wrong delivery";
        await details.ConfirmReverseCommand.ExecuteAsync(null);
        await Until(() => vm.Details is null && vm.Receipts.SelectedRow?.Status == ReceiptStatus.Reversed);
        Assert.Equal((0m, 0m), await StockAsync(shop, tablets, soap));
        Assert.Equal(0m, await BalanceAsync(vm, supplier));

        // The same lines are saved as a draft this time, leaving stock unchanged. Reopening the
        // draft gives an editor in draft mode with both lines, and deleting it leaves only the
        // reversed receipt listed.
        await vm.ReceiveFromCommand.ExecuteAsync(vm.Rows.Single());
        await FillReceiptAsync(vm, vm.Editor!);
        await vm.Editor!.SaveDraftCommand.ExecuteAsync(null);
        await Until(() => vm.Editor is null && vm.Receipts.SelectedRow?.Status == ReceiptStatus.Draft);
        await vm.OpenReceiptCommand.ExecuteAsync(vm.Receipts.SelectedRow);
        Assert.True(vm.Editor!.IsDraft);
        Assert.Equal(2, vm.Editor.Lines.Count);
        await vm.Editor.DeleteDraftCommand.ExecuteAsync(null);
        await Until(() => vm.Editor is null && vm.Receipts.Rows.Count == 1);
        Assert.Equal((0m, 0m), await StockAsync(shop, tablets, soap));
    }

    [Fact]
    public async Task Supplier_return_from_a_receipt_credits_then_reverses_and_a_set_aside_one_is_handed_over_decided_and_printed()
    {
        await using var shop = await TestShop.CreateAsync();
        var (vm, supplier, tablets, soap) = await StockedShopAsync(shop);
        await PostReceiptAsync(vm);

        var editor = await ReturnFromReceiptAsync(vm);
        Assert.Equal(2, editor.Lines.Count);
        (editor.Lines[0].QtyText, editor.Lines[0].Reason) = ("11", ReasonOption.All.Single(r => r.Value == ReturnReason.Damaged));
        await editor.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Only 10 of Panadol from that delivery can still go back. Nothing was saved.", editor.FormError);
        editor.Lines[0].QtyText = "4";
        await editor.SaveCommand.ExecuteAsync(null);
        await Until(() => vm.ReturnEditor is null && vm.ReturnsList!.SelectedRow is not null);
        // The claim is 4 × 50 = 200 at the receipt's cost. Tablets go from 10 to 6 and the balance
        // from 600 to 400, and the inventory history shows the movement as a return to supplier.
        Assert.Equal(("Returned", "200"), (vm.ReturnsList!.SelectedRow!.StatusText, vm.ReturnsList.SelectedRow.Claim));
        Assert.Equal((6m, 5m), await StockAsync(shop, tablets, soap));
        Assert.Equal(400m, await BalanceAsync(vm, supplier));
        var inventory = shop.Module<InventoryViewModel>();
        await inventory.ActivateAsync();
        Assert.Contains(("Return to supplier", "−4"), inventory.HistoryRows.Select(r => (r.MovementLabel, r.Quantity)));

        // Reversing the return needs a note, and it restores both figures: 10 tablets and 600
        // owed.
        var details = await OpenReturnAsync(vm, vm.ReturnsList.SelectedRow);
        Assert.True(details.CanReverse);
        details.OpenCommand.Execute(ReturnStep.Reverse);
        details.NoteText = "Counted wrong";
        await details.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal("Reversed", details.StatusText);
        details.CloseCommand.Execute(null);
        Assert.Equal((10m, 5m), await StockAsync(shop, tablets, soap));
        Assert.Equal(600m, await BalanceAsync(vm, supplier));

        // The editor offers only "return now"; setting aside is the service's, from the editor's line.
        editor = await ReturnFromReceiptAsync(vm);
        (editor.Lines[1].QtyText, editor.Lines[1].Reason) = ("2", ReasonOption.All.Single(r => r.Value == ReturnReason.WrongItem));
        // Setting aside 2 soap through the service takes them off stock at once, 5 to 3.
        // CloseCommand then DiscardCommand dismiss the editor without saving it.
        var held = await shop.Get<ISupplierReturns>().SetAsideAsync(new ReturnDraft
        {
            ClientKey = Guid.NewGuid(), SupplierId = editor.SupplierId, Lines = [editor.Lines[1].Draft()],
        });
        editor.CloseCommand.Execute(null);
        editor.DiscardCommand.Execute(null);
        await Until(() => vm.ReturnEditor is null);
        Assert.Equal((10m, 3m), await StockAsync(shop, tablets, soap));

        // The cast throws unless SetAsideAsync saved. The list is reloaded with that id so the
        // held return can be found and opened.
        var heldId = ((SupplierReturnResult.Saved)held).Return.Id;
        await vm.ReturnsList.ReloadAsync(heldId);
        details = await OpenReturnAsync(vm, vm.ReturnsList.Rows.Single(r => r.Id == heldId));
        // Hand-over needs a collector's name. Once it is given, the status becomes With supplier,
        // and a return note with that name is printed on the receipt printer with no print
        // problem.
        details.OpenCommand.Execute(ReturnStep.HandOver);
        await details.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(SupplierReturnRules.CollectedByRequired, details.StepError);
        details.CollectedBy = "Imran";
        await details.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(("With supplier", null), (details.StatusText, details.PrintProblem));
        var note = shop.Printer.Sent.Single();
        Assert.Equal((TestShop.ReceiptPrinterName, "Supplier return " + details.Detail.Return.ReturnNo), (note.Printer, note.Document));
        Assert.Contains("Imran", shop.Printer.TextSentTo(TestShop.ReceiptPrinterName));

        // Decide proposes 40, which is the 2 soap at their cost of 20. Confirming records a credit
        // of Rs 40 and takes the balance from 600 to 560.
        details.OpenCommand.Execute(ReturnStep.Decide);
        Assert.Equal("40", details.AmountText);
        await details.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(("Returned", "Credit agreed Rs 40"), (details.StatusText, details.AgreedText));
        Assert.Equal(560m, await BalanceAsync(vm, supplier));
        // Reprinting sends a document with the same name again, so the printer has received it
        // twice.
        await details.PrintCommand.ExecuteAsync(null);
        Assert.Null(details.PrintProblem);
        Assert.Equal(2, shop.Printer.Sent.Count(d => d.Document == note.Document));
    }

    [Fact]
    public async Task Money_owed_paid_down_and_the_statement_lists_prints_exports_and_reverses()
    {
        await using var shop = await TestShop.CreateAsync();
        var (vm, supplier, _, _) = await StockedShopAsync(shop);
        await PostReceiptAsync(vm);
        // A return of 4 tablets credits 200, leaving 400 owed before any payment.
        var editor = await ReturnFromReceiptAsync(vm);
        editor.Lines[0].QtyText = "4";
        await editor.SaveCommand.ExecuteAsync(null);
        await Until(() => vm.ReturnEditor is null);

        vm.ShowPageCommand.Execute(SuppliersPage.MoneyOwed);
        await vm.MoneyOwed!.ReloadAsync();
        var row = vm.MoneyOwed.Rows.Single();
        Assert.Equal("Rs 400", row.Balance);
        vm.RecordPaymentCommand.Execute(row);
        var payment = vm.Payment!;
        // Text that is not a number, with no method chosen, produces both errors at once.
        payment.AmountText = "abc";
        await payment.SaveCommand.ExecuteAsync(null);
        Assert.Equal((SupplierLedgerRules.AmountInvalid, SupplierLedgerRules.MethodRequired), (payment.AmountError, payment.MethodError));
        (payment.AmountText, payment.Method, payment.Reference) = ("150", payment.Methods[0], "CHQ-9");
        // Paying 150 with the first method and a reference brings the balance from 400 to 250.
        await payment.SaveCommand.ExecuteAsync(null);
        await Until(() => vm.Payment is null && vm.MoneyOwed.Rows.Single().Balance == "Rs 250");

        // The statement lists the bill, the return credit and the payment in order, with charges
        // and payments in separate columns. It closes at 600 − 200 − 150 = 250.
        await vm.OpenStatementCommand.ExecuteAsync(vm.MoneyOwed.Rows.Single());
        var statement = vm.StatementView!;
        Assert.Equal([("Bill G01-000001 · invoice INV-1", "600", ""), ("Credit on return SR01-000001", "", "200"), ("Payment · Cash · ref CHQ-9", "", "150")],
            statement.Rows.Select(r => (r.Text, r.Charge, r.Paid)));
        Assert.Equal("Rs 250", statement.Closing);
        await statement.PrintCommand.ExecuteAsync(null);
        Assert.Equal("Sent to the receipt printer.", statement.Message);
        Assert.Equal("Statement S-0001", shop.Printer.Sent.Last().Document);
        string? csv = null;
        // ExportRequested hands out the CSV text, and the test captures it instead of writing a
        // file.
        statement.ExportRequested += (_, text) => csv = text;
        statement.ExportCommand.Execute(null);
        // [2..^1] drops the first two lines and the last, leaving the three entry rows. Each row's
        // first field is cut off, so the rest reads text, charge, paid, then running balance.
        var csvRows = csv!.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries)[2..^1];
        Assert.Equal(["\"Bill G01-000001 · invoice INV-1\",600.00,,600.00", "\"Credit on return SR01-000001\",,200.00,400.00",
            "\"Payment · Cash · ref CHQ-9\",,150.00,250.00"], csvRows.Select(l => l[(l.IndexOf(',') + 1)..]));
        // The last line ends with the closing balance of 250.
        Assert.EndsWith(",250.00", csv.TrimEnd());

        // Only the payment can be reversed. Reversing it marks the row reversed and puts the
        // closing back to 400, which the money owed page also shows once the statement closes.
        var paid = statement.Rows.Single(r => r.CanReverse);
        statement.StartReverseCommand.Execute(paid);
        statement.Reason = "Cheque bounced";
        await statement.ConfirmReverseCommand.ExecuteAsync(null);
        Assert.Equal("Rs 400", statement.Closing);
        Assert.True(statement.Rows.Single(r => r.Id == paid.Id).IsReversed);
        statement.CloseCommand.Execute(null);
        await Until(() => vm.StatementView is null && vm.MoneyOwed.Rows.Single().Balance == "Rs 400");
        Assert.Equal(400m, await BalanceAsync(vm, supplier));
    }

    /// <summary>
    /// This is the soap's barcode, scanned into the receipt editor in FillReceiptAsync.
    /// </summary>
    private const string SoapBarcode = "5012345678900";

    /// <summary>
    /// An owner signed in, one supplier added through the form, and two products: Panadol, which
    /// keeps expiry dates, and soap with a barcode.
    /// </summary>
    private static async Task<(SuppliersViewModel Vm, int Supplier, int Tablets, int Soap)> StockedShopAsync(TestShop shop)
    {
        // Products are saved through the catalog service directly, and only the supplier goes
        // through the form.
        await shop.SignInOwnerAsync();
        var category = (CategoryResult.Saved)await shop.Get<ICategoryAdmin>().AddAsync("Medicines");
        var catalog = shop.Get<IProductCatalog>();
        async Task<int> Product(string name, string? barcode, bool expiry) =>
            ((SaveProductResult.Saved)await catalog.SaveAsync(new ProductDraft
            {
                Name = name, Barcode = barcode, CategoryId = category.Category.Id, PriceText = "80", TrackExpiry = expiry,
            }, null)).Product.Id;
        // The tablets have no barcode and track expiry, so the receipt finds them by search and
        // fills batch and expiry. The soap is added by scan.
        var tablets = await Product("Panadol", null, true);
        var soap = await Product("Soap", SoapBarcode, false);

        var vm = shop.Module<SuppliersViewModel>();
        await vm.ActivateAsync();
        vm.AddCommand.Execute(null);
        vm.Form!.Name = "Star Traders";
        await vm.Form.SaveCommand.ExecuteAsync(null);
        // Returns the supplier id from the list row, once the form has closed and the row is
        // there.
        await Until(() => vm.Form is null && vm.Rows.Count == 1);
        return (vm, vm.Rows[0].Id, tablets, soap);
    }

    /// <summary>Ten Panadol at 50 found by search with batch and expiry, five soap at 20 scanned: Rs 600.</summary>
    private static async Task FillReceiptAsync(SuppliersViewModel vm, ReceiveGoodsViewModel editor)
    {
        editor.InvoiceNo = "INV-1";
        // Searching "pana" and adding the match must give exactly one line, which Single checks.
        editor.SearchText = "pana";
        await editor.AddMatchCommand.ExecuteAsync(null);
        var tablets = editor.Lines.Single();
        (tablets.QtyText, tablets.CostText, tablets.ExpiryText, tablets.BatchText) = ("10", "50", "31/12/2030", "B7");
        // The scan goes through the suppliers view model rather than the editor, and the new line
        // appears asynchronously, hence the wait.
        vm.OnScanned(SoapBarcode);
        await Until(() => editor.Lines.Count == 2);
        (editor.Lines[1].QtyText, editor.Lines[1].CostText) = ("5", "20");
        // 10 × 50 + 5 × 20 = 600.
        Assert.Equal("Rs 600", editor.TotalText);
    }

    /// <summary>Posts <see cref="FillReceiptAsync"/>'s receipt from the suppliers list.</summary>
    private static async Task PostReceiptAsync(SuppliersViewModel vm)
    {
        await vm.ReceiveFromCommand.ExecuteAsync(vm.Rows.Single());
        await FillReceiptAsync(vm, vm.Editor!);
        await vm.Editor!.SaveCommand.ExecuteAsync(null);
        await Until(() => vm.Editor is null && vm.Receipts!.SelectedRow is not null);
    }

    /// <summary>"Return items" on the posted receipt's details.</summary>
    private static async Task<ReturnEditorViewModel> ReturnFromReceiptAsync(SuppliersViewModel vm)
    {
        vm.ShowPageCommand.Execute(SuppliersPage.Receipts);
        // Picks the receipt by its Posted status rather than by position in the list.
        await vm.OpenReceiptCommand.ExecuteAsync(vm.Receipts!.Rows.Single(r => r.Status == ReceiptStatus.Posted));
        // The return editor opens only after ReturnItems' handler runs, so the helper waits for
        // it.
        vm.Details!.ReturnItemsCommand.Execute(null);
        await Until(() => vm.ReturnEditor is not null);
        return vm.ReturnEditor!;
    }

    private static async Task<ReturnDetailsViewModel> OpenReturnAsync(SuppliersViewModel vm, ReturnRow row)
    {
        await vm.OpenReturnCommand.ExecuteAsync(row);
        return vm.ReturnDetails!;
    }

    /// <summary>
    /// Both quantities come from one catalog listing, in the order of the ids passed.
    /// </summary>
    private static async Task<(decimal, decimal)> StockAsync(TestShop shop, int first, int second)
    {
        var products = await shop.Get<IProductCatalog>().ListAsync();
        return (products.Single(p => p.Id == first).StockQty, products.Single(p => p.Id == second).StockQty);
    }

    /// <summary>What the money owed page says the shop owes the supplier.</summary>
    private static async Task<decimal> BalanceAsync(SuppliersViewModel vm, int supplier)
    {
        // The All filter is set before reloading, and the test reads a balance of 0 through it
        // after the receipt is reversed.
        vm.MoneyOwed!.ChooseFilterCommand.Execute(AccountFilter.All);
        await vm.MoneyOwed.ReloadAsync();
        return vm.MoneyOwed.Rows.Single(r => r.SupplierId == supplier).Account.Balance;
    }

    /// <summary>Waits for what an async-void Closed handler finishes after the command returned.</summary>
    private static async Task Until(Func<bool> done)
    {
        // Uses the same polling as the stock tests: up to 200 waits of 25 ms, then a final assert.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }
}
