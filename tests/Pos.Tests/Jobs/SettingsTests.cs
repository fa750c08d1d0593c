/*
 * Drives SettingsViewModel section by section against a test shop's database: the unsaved-changes
 * prompt, store information, preferences, business features, categories, racks, cashiers and both
 * printers. OpenAsync signs the owner in, names the store unless told not to, and activates
 * settings. Item finds a rail entry by its section. Each test checks the view model and also reads
 * back through the matching store or the database, so both saving and loading are exercised. The
 * printer tests read what was sent to the shop's printer by name.
 */
using Microsoft.EntityFrameworkCore;
using Pos.Core.Catalog;
using Pos.Core.Sales;
using Pos.Core.Settings;
using Pos.Core.Staff;
using Pos.Infrastructure.Persistence;
using Pos.Presentation.Billing;
using Pos.Presentation.Settings;
using Pos.Presentation.Shell;
using Xunit;

namespace Pos.Tests.Jobs;

public class SettingsTests
{
    /// <summary>Settings as an owner opens it, on a store named at setup when <paramref name="storeName"/> is given.</summary>
    private static async Task<SettingsViewModel> OpenAsync(TestShop shop, string? storeName = "Corner Mart")
    {
        await shop.SignInOwnerAsync();
        // Naming the store before activation is what puts Corner Mart in the receipt preview and
        // on the test label.
        if (storeName is not null) await ShopBootstrap.NameStoreAsync(shop.Get<IStoreSetup>(), storeName);
        var settings = shop.Module<SettingsViewModel>();
        await settings.ActivateAsync();
        return settings;
    }

    /// <summary>
    /// Single fails if a section has no rail item or more than one.
    /// </summary>
    private static SettingsRailItem Item(SettingsViewModel vm, SettingsSection section) =>
        vm.Groups.SelectMany(g => g.Items).Single(i => i.Section == section);

    [Fact]
    public async Task Leaving_a_changed_section_asks_and_save_and_leave_saves()
    {
        await using var shop = await TestShop.CreateAsync();
        var vm = await OpenAsync(shop);
        var categories = Item(vm, SettingsSection.Categories);

        // An unsaved edit makes the section dirty, so choosing another section opens the prompt
        // instead of moving there.
        vm.StoreInfo!.Phone = "call me";
        vm.ChooseCommand.Execute(categories);
        Assert.True(vm.IsUnsavedOpen);
        Assert.Equal("Save changes to Store information?", vm.UnsavedTitle);
        // A phone with letters is refused: the prompt closes and the section stays.
        await vm.SaveAndLeaveCommand.ExecuteAsync(null);
        Assert.True(vm.IsStoreInformation);
        Assert.Equal(StoreRules.PhoneCharacters, vm.StoreInfo.PhoneError);

        vm.StoreInfo.Phone = "0300 1234567";
        // With a valid phone, save and leave saves, closes the prompt and moves to Categories.
        // Reading the phone back through IStoreSetup shows it was stored.
        vm.ChooseCommand.Execute(categories);
        await vm.SaveAndLeaveCommand.ExecuteAsync(null);
        Assert.True(vm.IsCategories);
        Assert.False(vm.IsUnsavedOpen);
        Assert.Equal("0300 1234567", (await shop.Get<IStoreSetup>().GetInfoAsync()).Phone);
    }

    [Fact]
    public async Task Store_information_is_saved_read_back_and_names_the_shell()
    {
        await using var shop = await TestShop.CreateAsync();
        // The store gets no name at setup, so only this save can set the shell's store name.
        var vm = await OpenAsync(shop, storeName: null);
        var shell = shop.Get<ShellViewModel>();
        var info = vm.StoreInfo!;
        // The handler passes the saved name on to the shell and the session, which the asserts
        // below read.
        info.StoreNameSaved += name => { shell.StoreName = name; shop.Session.StoreName = name; };

        // This is one character past the limit, the shortest name that gets refused.
        info.Name = new string('x', StoreRules.NameMax + 1);
        await info.SaveCommand.ExecuteAsync(null);
        Assert.Equal(StoreRules.NameTooLong, info.NameError);

        // The surrounding spaces are trimmed on save, so the shell gets Corner Mart.
        info.Name = " Corner Mart ";
        // Address lines are separated by a newline, and StoreRules.Lines splits the reloaded text
        // back into the same two lines.
        info.AddressText = "Shop 4, Main Bazaar\nLahore";
        info.SetLogo(new ReceiptLogo(8, 2, [0xFF, 0x81]));
        await info.SaveCommand.ExecuteAsync(null);
        Assert.False(info.IsDirty);
        Assert.Equal("Corner Mart", shell.StoreName);
        Assert.Equal("Corner Mart", shop.Session.StoreName);

        // This reloads from the store, so the next checks read the saved values rather than the
        // edited ones.
        await info.LoadAsync();
        Assert.Equal("Corner Mart", info.Name);
        Assert.Equal(["Shop 4, Main Bazaar", "Lahore"], StoreRules.Lines(info.AddressText));
        // The reloaded logo is compared by content through SameAs rather than by reference.
        Assert.True(info.Logo!.SameAs(new ReceiptLogo(8, 2, [0xFF, 0x81])));
    }

    [Fact]
    public async Task Preferences_are_saved_and_applied_to_billing()
    {
        await using var shop = await TestShop.CreateAsync();
        var vm = await OpenAsync(shop);
        var billing = shop.Module<BillingViewModel>();
        var prefs = vm.Preferences!;
        // Subscribing billing to PreferencesSaved lets the save reach billing without reopening
        // it.
        prefs.PreferencesSaved += billing.ApplyPreferences;

        prefs.PrintAfterSale = false;
        // Copies and return days are chosen from the offered options, not set as bare numbers.
        prefs.Copies = prefs.CopyOptions.Single(o => o.Value == 2);
        prefs.AllowDiscount = false;
        prefs.ReturnDays = prefs.ReturnDayOptions.Single(o => o.Value == 14);
        Assert.True(prefs.IsDirty);
        await prefs.SaveCommand.ExecuteAsync(null);

        Assert.False(prefs.IsDirty);
        Assert.False(billing.PrintReceiptByDefault);
        Assert.Equal(2, billing.ReceiptCopies);
        Assert.False(billing.AllowDiscount);
        var saved = await shop.Get<IStoreSetup>().GetPreferencesAsync();
        Assert.Equal((false, 2, false, 14), (saved.PrintReceiptAfterSale, saved.ReceiptCopies, saved.AllowDiscount, saved.DefaultReturnDays));
    }

    [Fact]
    public async Task Business_feature_ticks_are_saved_and_back_to_usual_restores_the_defaults()
    {
        await using var shop = await TestShop.CreateAsync();
        var vm = await OpenAsync(shop);
        vm.ChooseCommand.Execute(Item(vm, SettingsSection.BusinessFeatures));
        var features = vm.BusinessFeatures!;
        var grid = features.Features.Single(f => f.Code == BusinessFeatures.QuickPickGrid);
        // Nothing is off the usual yet, so there is nothing to go back to.
        Assert.False(features.BackToUsualCommand.CanExecute(null));

        // Turning a default feature off is stored as an override, which the store then reports as
        // off.
        grid.IsOn = false;
        await features.SaveCommand.ExecuteAsync(null);
        Assert.False((await shop.Get<IBusinessProfileStore>().GetAsync()).IsOn(BusinessFeatures.QuickPickGrid));

        // BackToUsual resets the ticks on screen, and the save after it leaves no stored
        // overrides, meaning every feature is back at its default.
        features.BackToUsualCommand.Execute(null);
        Assert.True(features.Features.Single(f => f.Code == BusinessFeatures.QuickPickGrid).IsOn);
        await features.SaveCommand.ExecuteAsync(null);
        Assert.Empty((await shop.Get<IBusinessProfileStore>().GetAsync()).Overrides);
    }

    [Fact]
    public async Task Categories_are_added_renamed_reordered_given_return_days_and_deleted()
    {
        await using var shop = await TestShop.CreateAsync();
        var vm = await OpenAsync(shop);
        vm.ChooseCommand.Execute(Item(vm, SettingsSection.Categories));
        var categories = vm.Categories!;

        // Opens the add panel, types the name and confirms, as a user would.
        async Task AddAsync(string name)
        {
            categories.OpenAddCommand.Execute(null);
            categories.AddName = name;
            await categories.ConfirmAddCommand.ExecuteAsync(null);
        }
        await AddAsync("Snacks");
        await AddAsync("Drinks");
        // This name differs from Snacks only by case and spaces, so it is refused as taken, the
        // error names the existing Snacks, and the panel stays open.
        await AddAsync(" snacks ");
        Assert.True(categories.IsAddOpen);
        Assert.Equal(CategoryRules.NameTaken("Snacks"), categories.AddError);
        categories.CancelAddCommand.Execute(null);

        var drinks = categories.Rows.Single(r => r.Name == "Drinks");
        categories.RenameCommand.Execute(drinks);
        drinks.EditName = "Cold drinks";
        await categories.SaveRenameCommand.ExecuteAsync(null);
        // Drinks was added after Snacks, so moving it up puts it first.
        await categories.MoveUpCommand.ExecuteAsync(drinks);
        // The days are chosen from the row's offered options, and 14 is stored as the category's
        // ReturnDays.
        await categories.SetReturnDaysAsync(drinks, CategoryRow.ReturnOptions.Single(o => o.Days == 14));
        Assert.Equal(["Cold drinks", "Snacks"], categories.Rows.Select(r => r.Name));
        var snacks = categories.Rows.Single(r => r.Name == "Snacks");
        categories.AskDeleteCommand.Execute(snacks);
        await categories.ConfirmDeleteCommand.ExecuteAsync(null);

        Assert.Equal(["Cold drinks"], categories.Rows.Select(r => r.Name));
        await using var db = shop.Db();
        var stored = await db.Categories.AsNoTracking().OrderBy(c => c.SortOrder).ToListAsync();
        // Only the first row is left, stored with SortOrder 1 and 14 return days.
        Assert.Equal([("Cold drinks", 1, (int?)14)], stored.Select(c => (c.Name, c.SortOrder, c.ReturnDays)));
    }

    [Fact]
    public async Task Racks_are_added_renamed_and_deleted()
    {
        await using var shop = await TestShop.CreateAsync();
        var racks = (await OpenAsync(shop)).Racks!;

        racks.OpenAddCommand.Execute(null);
        racks.AddName = " ";
        // A blank name is refused with NameRequired, so a name made only of spaces counts as
        // empty.
        await racks.ConfirmAddCommand.ExecuteAsync(null);
        Assert.Equal(RackRules.NameRequired, racks.AddError);
        racks.AddName = "B-3";
        await racks.ConfirmAddCommand.ExecuteAsync(null);

        var row = racks.Rows.Single();
        racks.RenameCommand.Execute(row);
        row.EditName = "B-4";
        await racks.SaveRenameCommand.ExecuteAsync(null);
        // Reading back through IRackAdmin shows the rename reached the store.
        Assert.Equal(["B-4"], (await shop.Get<IRackAdmin>().RacksAsync()).Select(r => r.Name));

        racks.AskDeleteCommand.Execute(row);
        // A reload rebuilds the rows, so it closes the question it would leave on a stale row.
        await racks.LoadAsync();
        Assert.False(racks.IsDeleteOpen);
        // The row is fetched again because the reload replaced the one asked about earlier.
        racks.AskDeleteCommand.Execute(row = racks.Rows.Single());
        await racks.ConfirmDeleteCommand.ExecuteAsync(null);
        Assert.Empty(racks.Rows);
        Assert.Empty(await shop.Get<IRackAdmin>().RacksAsync());
    }

    [Fact]
    public async Task Cashiers_are_added_given_a_new_pin_turned_off_and_made_owner()
    {
        await using var shop = await TestShop.CreateAsync();
        var vm = await OpenAsync(shop);
        vm.ChooseCommand.Execute(Item(vm, SettingsSection.Cashiers));
        var cashiers = vm.Cashiers!;

        cashiers.OpenAddCommand.Execute(null);
        (cashiers.Name, cashiers.Pin, cashiers.ConfirmPin) = ("Bilal", "12a4", "12a4");
        // 12a4 contains a letter, so it is refused, the panel stays open and a PIN error shows.
        await cashiers.ConfirmCommand.ExecuteAsync(null);
        Assert.True(cashiers.IsAddOpen);
        Assert.NotNull(cashiers.PinError);
        (cashiers.Pin, cashiers.ConfirmPin) = ("4321", "4321");
        await cashiers.ConfirmCommand.ExecuteAsync(null);
        var bilal = cashiers.Rows.Single(r => r.Name == "Bilal");

        // Changing a PIN reuses the same Pin, ConfirmPin and Confirm command as adding a cashier.
        cashiers.ChangePinCommand.Execute(bilal);
        (cashiers.Pin, cashiers.ConfirmPin) = ("8765", "8765");
        await cashiers.ConfirmCommand.ExecuteAsync(null);
        // This makes the cashier an owner, which the stored row checked at the end shows.
        await cashiers.ToggleOwnerCommand.ExecuteAsync(bilal);
        var directory = shop.Get<ICashierDirectory>();
        // Only the new PIN verifies; the old one returns null after the change.
        Assert.NotNull(await directory.VerifyAsync(bilal.Id, "8765"));
        Assert.Null(await directory.VerifyAsync(bilal.Id, "4321"));

        await cashiers.ToggleCommand.ExecuteAsync(bilal);
        Assert.False(bilal.IsActive);
        // The directory also serves as ICashierAdmin, and its list includes inactive cashiers.
        var stored = (await ((ICashierAdmin)directory).AllAsync()).Single(c => c.Name == "Bilal");
        Assert.Equal((false, true), (stored.IsActive, stored.IsOwner));
    }

    [Fact]
    public async Task Receipt_printer_is_chosen_saved_and_prints_a_test_page()
    {
        await using var shop = await TestShop.CreateAsync();
        var vm = await OpenAsync(shop);
        vm.ChooseCommand.Execute(Item(vm, SettingsSection.ReceiptPrinter));
        var printer = vm.ReceiptPrinter;
        // A preview line shows the store name given at setup.
        Assert.Contains(printer.Preview, l => l.Left == "Corner Mart");
        vm.StoreInfo!.HeaderText = "Open 9 to 9";
        await vm.StoreInfo.SaveCommand.ExecuteAsync(null);
        // Activating again reloads the preview with the new header.
        await vm.ActivateAsync();
        Assert.Contains(printer.Preview, l => l.Left == "Open 9 to 9");

        printer.SelectedPrinter = null;
        await printer.SaveCommand.ExecuteAsync(null);
        Assert.Equal(ReceiptPrinterViewModel.ChoosePrinter, printer.PrinterError);

        printer.SelectedPrinter = printer.Printers.Single(p => p.Name == TestShop.ReceiptPrinterName);
        // 58 mm paper and ESC/POS printing are read back below along with the printer name.
        printer.ChoosePaperCommand.Execute(58);
        printer.ChooseMethodCommand.Execute(ReceiptPrintMethod.EscPos);
        await printer.SaveCommand.ExecuteAsync(null);
        Assert.False(printer.IsDirty);
        var saved = await shop.Get<IReceiptPrinterSetup>().GetAsync();
        Assert.Equal((TestShop.ReceiptPrinterName, 58, ReceiptPrintMethod.EscPos), (saved.PrinterName, saved.PaperMm, saved.Method));

        await printer.PrintTestCommand.ExecuteAsync(null);
        Assert.False(printer.MessageIsError);
        // The test page goes to the chosen printer by name and carries the saved header.
        Assert.Contains("Open 9 to 9", shop.Printer.TextSentTo(TestShop.ReceiptPrinterName));
    }

    [Fact]
    public async Task Label_printer_language_size_and_offset_are_saved_and_a_test_label_prints()
    {
        await using var shop = await TestShop.CreateAsync();
        var vm = await OpenAsync(shop);
        vm.ChooseCommand.Execute(Item(vm, SettingsSection.LabelPrinter));
        var label = vm.LabelPrinter!;

        label.SelectedPrinter = null;
        await label.PrintTestCommand.ExecuteAsync(null);
        Assert.Equal(LabelPrinterViewModel.ChoosePrinter, label.PrinterError);

        label.SelectedPrinter = label.Printers.Single(p => p.Name == TestShop.LabelPrinterName);
        label.ChooseLanguageCommand.Execute(LabelLanguage.Zpl);
        label.ChooseSizeCommand.Execute("58x40");
        // One x+ nudge on a fresh setup ends with an X offset of 0.5 mm.
        label.NudgeCommand.Execute("x+");
        await label.SaveCommand.ExecuteAsync(null);
        Assert.False(label.IsDirty);
        var saved = await shop.Get<ILabelPrinterSetup>().GetAsync();
        Assert.Equal((TestShop.LabelPrinterName, LabelLanguage.Zpl, "58x40", 0.5m),
            (saved.PrinterName, saved.Language, saved.SizeId, saved.OffsetXMm));

        await label.PrintTestCommand.ExecuteAsync(null);
        Assert.False(label.MessageIsError);
        var sent = shop.Printer.TextSentTo(TestShop.LabelPrinterName);
        // A ZPL label starts with ^XA, so the test label came out in the chosen language.
        Assert.StartsWith("^XA", sent.TrimStart());
        Assert.Contains("Corner Mart", sent);
    }
}
