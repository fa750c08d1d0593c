/*
 * Runs the cloud jobs against a local cloud service that run-tests.sh starts and that never issues
 * licences. Onboarding goes through register, code check, password reset and sign-in; each step is
 * accepted and then refused a licence. Cloud backup drains the sync outbox, and cloud restore
 * brings the records onto a shop with no sales but refuses one that has them. A daily backup made
 * from Settings is listed under today and restored into another shop's database. Verification
 * codes are read from the service's log named by POS_CLOUD_LOG.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Pos.Core.Catalog;
using Pos.Core.Licensing;
using Pos.Infrastructure.Cloud;
using Pos.Licensing;
using Pos.Presentation.Billing;
using Pos.Presentation.Settings;
using Pos.Presentation.Shell;
using Xunit;

namespace Pos.Tests.Jobs;

/// <summary>The cloud jobs against the stand-in (stubs/CloudStub) that run-tests.sh starts.</summary>
public class CloudTests
{
    /// <summary>
    /// The service gives this error once a step has succeeded, so seeing it shows the step got as
    /// far as asking for a licence.
    /// </summary>
    private const string NoLicence = "This is the local stand-in for the cloud service. It doesn't issue licences.";

    [Fact]
    public async Task Onboarding_registers_verifies_and_resets_but_activation_is_refused()
    {
        await using var shop = await TestShop.CreateAsync(licensed: false);
        // As App.AttachLicence wires it (the finish callback is never reached: activation is refused).
        var restore = new CloudRestore(shop.Options, HttpCloudClient.Create(), shop.Licence);
        var onboarding = new OnboardingViewModel(HttpCloudClient.Create(), shop.Licence, _ => Task.CompletedTask,
            progress => restore.RestoreAsync(progress), shop.Services.GetService<IDailyBackups>());
        var shell = shop.Get<ShellViewModel>();
        shell.AttachLicence(shop.Licence, onboarding);
        // A new address is used each run, so registration doesn't meet an account left by an
        // earlier run against the same service.
        var email = $"owner-{Guid.NewGuid():N}@example.com";

        onboarding.GoCommand.Execute(OnboardingStep.Register);
        (onboarding.OwnerName, onboarding.ShopName, onboarding.Email) = ("Ayesha Khan", "Khan General Store", email);
        onboarding.Password = onboarding.ConfirmPassword = "first-password";
        await onboarding.SubmitCommand.ExecuteAsync(null);
        Assert.Equal(OnboardingStep.Verify, onboarding.Step);

        var code = CodeFor(email);
        // Any six-digit code other than the logged one will do, so the wrong-code message is
        // expected.
        onboarding.Code = code == "000000" ? "000001" : "000000";
        await onboarding.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("That code isn't right. Check the email, or ask for a new code.", onboarding.CodeError);

        onboarding.Code = code;
        await onboarding.SubmitCommand.ExecuteAsync(null);
        Assert.Null(onboarding.CodeError);
        // No code error together with the licence refusal means the code was accepted.
        Assert.Equal(NoLicence, onboarding.Error);

        onboarding.GoCommand.Execute(OnboardingStep.Forgot);
        // Forgot reuses the address typed at registration. Reaching Reset means a new code was
        // logged, which CodeFor picks up as the latest matching line.
        await onboarding.SubmitCommand.ExecuteAsync(null);
        Assert.Equal(OnboardingStep.Reset, onboarding.Step);
        onboarding.Code = CodeFor(email);
        onboarding.Password = onboarding.ConfirmPassword = "second-password";
        await onboarding.SubmitCommand.ExecuteAsync(null);
        Assert.Null(onboarding.CodeError);
        Assert.Equal(NoLicence, onboarding.Error);

        onboarding.GoCommand.Execute(OnboardingStep.SignIn);
        onboarding.Password = "second-password";
        await onboarding.SubmitCommand.ExecuteAsync(null);
        Assert.Equal(NoLicence, onboarding.Error);
        // After every path the shop is still unlicensed, the shell still shows onboarding, and no
        // licence banner is set.
        Assert.Equal(LicenceState.Unlicensed, shop.Licence.State);
        Assert.True(shell.IsOnboarding);
        Assert.Null(shell.LicenceBanner);
    }

    [Fact]
    public async Task Cloud_backup_sends_the_outbox_and_cloud_restore_brings_it_back()
    {
        await using var shop = await TestShop.CreateAsync();
        // One cash sale puts rows in the sync outbox for the backup to send.
        var billNo = await SellAsync(shop);

        var outcome = await new CloudBackup(shop.Options, HttpCloudClient.Create(), shop.Licence).RunAsync();
        Assert.Equal(BackupState.UpToDate, outcome.State);
        Assert.True(outcome.Sent > 0);
        // An empty outbox after the send means every queued row was delivered and removed.
        await using (var db = shop.Db())
            Assert.Equal(0, await db.SyncOutbox.CountAsync());
        var held = await HttpCloudClient.Create().SnapshotAsync(shop.Licence.DeviceId, shop.Licence.DeviceToken!, 0);
        Assert.Contains(held.Value!.Records, r => r.Entity == "sales" && r.Data.GetProperty("bill_no").GetString() == billNo);

        // A PC that already has sales can't take the cloud's records.
        Assert.Equal("This PC already has sales or products, so the backup can't be restored onto it.",
            await new CloudRestore(shop.Options, HttpCloudClient.Create(), shop.Licence).RestoreAsync());

        // A second shop shares the licence and has no sales of its own, so the restore is allowed
        // and returns null.
        await using var newPc = await TestShop.CreateAsync(licence: shop.Licence);
        Assert.Null(await new CloudRestore(newPc.Options, HttpCloudClient.Create(), newPc.Licence).RestoreAsync());
        await using var restored = newPc.Db();
        Assert.Equal(billNo, (await restored.Sales.SingleAsync()).BillNo);
    }

    [Fact]
    public async Task Daily_backup_now_lists_today_and_restores_into_another_database()
    {
        await using var shop = await TestShop.CreateAsync();
        // Settings is opened signed in as the owner, and the product gives the backup something to
        // restore.
        await shop.SignInOwnerAsync();
        await AddProductAsync(shop);
        var settings = shop.Module<SettingsViewModel>();
        await settings.ActivateAsync();
        settings.ChooseCommand.Execute(settings.Groups.SelectMany(g => g.Items).Single(i => i.Section == SettingsSection.Backups));
        var backups = settings.Backups!;
        while (backups.IsBusy) await Task.Delay(20); // the screen's own list load, not awaited by ActivateAsync
        Assert.True(settings.IsBackups);
        Assert.True(backups.IsEmpty);

        await backups.BackUpNowCommand.ExecuteAsync(null);
        Assert.StartsWith("Backed up at ", backups.Status);
        // Today's local date is the day the new backup is expected to be listed under.
        var today = DateOnly.FromDateTime(DateTime.Now);
        Assert.Equal(today, Assert.Single(backups.Rows).Choice.Day);
        Assert.Null(backups.Problem);

        await using var other = await TestShop.CreateAsync(licence: shop.Licence);
        var appFolder = Directory.CreateTempSubdirectory("pos-app-");
        // This DailyBackups is built by hand over the other shop's database and licence, with its
        // own temporary app folder.
        var daily = new DailyBackups(other.ConnectionString, HttpCloudClient.Create(), other.Licence, null, appFolder.FullName);
        // Asking for yesterday, when no backup was made, throws rather than restoring.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            daily.RestoreAsync(today.AddDays(-1), keepSafetyCopy: false));
        Assert.Contains("There is no backup for", missing.Message);

        var steps = new List<string>();
        // Keeping a safety copy returns that copy's file path, which is checked next; the last
        // reported step is the success message.
        var safetyCopy = await daily.RestoreAsync(today, keepSafetyCopy: true, new SyncProgress(steps));
        Assert.True(File.Exists(safetyCopy));
        Assert.Equal("The shop's records are restored.", steps[^1]);
        await using var restored = other.Db();
        Assert.Equal("Tea 100g", (await restored.Products.SingleAsync()).Name);
        appFolder.Delete(recursive: true);
    }

    /// <summary>The latest code the stand-in would have e-mailed to this address.</summary>
    private static string CodeFor(string email) =>
        File.ReadLines(Environment.GetEnvironmentVariable("POS_CLOUD_LOG")!)
            .Last(l => l.StartsWith($"code for {email}: ", StringComparison.Ordinal))[^6..];

    private static async Task AddProductAsync(TestShop shop)
    {
        // The cast throws if the add is refused, so the test fails at the cause.
        var category = (CategoryResult.Saved)await shop.Get<ICategoryAdmin>().AddAsync("Grocery");
        // Fields are given as the text a user types: price 250 and opening stock 10.
        var saved = await shop.Get<IProductCatalog>().SaveAsync(new ProductDraft
        {
            Name = "Tea 100g", CategoryId = category.Category.Id, PriceText = "250", OpeningStockText = "10",
        }, null);
        Assert.IsType<SaveProductResult.Saved>(saved);
    }

    /// <summary>Sells one product for cash on the billing screen; the bill number.</summary>
    private static async Task<string> SellAsync(TestShop shop)
    {
        await shop.SignInOwnerAsync();
        await AddProductAsync(shop);
        var billing = shop.Module<BillingViewModel>();
        await billing.ActivateAsync();
        billing.AddTileCommand.Execute(billing.Tiles.Single());
        // 500 in cash covers the 250 price, so the sale completes with change.
        billing.CashText = "500";
        await billing.CompleteCommand.ExecuteAsync(null);
        Assert.Null(billing.SaleError);
        await using var db = shop.Db();
        return (await db.Sales.SingleAsync()).BillNo;
    }

    /// <summary>Progress that reports on the caller's thread, so the steps are all in when the call returns.</summary>
    private sealed class SyncProgress(List<string> steps) : IProgress<string>
    {
        public void Report(string value) => steps.Add(value);
    }
}
