using Microsoft.EntityFrameworkCore;
using Pos.Core.Catalog;
using Pos.Core.Suppliers;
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
        await form.SaveCommand.ExecuteAsync(null);
        Assert.Equal(SupplierRules.NameRequired, form.NameError);
        form.Name = "Star Traders";
        form.Mobile = "0300 1234567";
        form.ChooseTermsCommand.Execute(PaymentTerms.Credit);
        form.OpeningText = "2,500";
        await form.SaveCommand.ExecuteAsync(null);
        await Until(() => vm.Form is null && vm.SelectedRow is not null && vm.MoneyOwed!.Rows.Count == 1);
        Assert.Equal(("S-0001", "Star Traders", "Credit, 30 days"), (vm.SelectedRow!.Code, vm.SelectedRow.Name, vm.SelectedRow.TermsText));
        Assert.Equal("Rs 2,500", vm.MoneyOwed!.Rows[0].Balance);

        await vm.EditCommand.ExecuteAsync(vm.SelectedRow);
        vm.Form!.City = "Lahore";
        await vm.Form.SaveCommand.ExecuteAsync(null);
        await Until(() => vm.Form is null && vm.SelectedRow?.City == "Lahore");

        vm.AddCommand.Execute(null);
        form = vm.Form!;
        form.Name = "Star-Traders ";
        await form.SaveCommand.ExecuteAsync(null);
        Assert.Contains("Star Traders (S-0001) has the same name", form.DuplicateWarning);
        Assert.Equal("Save anyway", form.SaveLabel);
        Assert.NotNull(vm.Form);
        await form.SaveCommand.ExecuteAsync(null);
        await Until(() => vm.Form is null && vm.Rows.Count == 2);

        await using var db = shop.Db();
        var stored = await db.Suppliers.SingleAsync(s => s.Code == "S-0001");
        Assert.Equal(("Lahore", 30, "Ayesha Khan"), (stored.City, stored.CreditDays, stored.UpdatedBy));
    }

    /// <summary>Waits for what an async-void Closed handler finishes after the command returned.</summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }
}
