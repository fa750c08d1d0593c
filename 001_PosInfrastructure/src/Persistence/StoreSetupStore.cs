/*
 * Reads and writes the single store row that holds both the shop's details and the till
 * preferences, using a fresh context for each call. On a database with no store row, reads return
 * blank details or PosPreferences.Default. SaveInfoAsync creates the row, but SavePreferencesAsync
 * refuses to run without one, so details must be saved before preferences on a new database.
 */
using Microsoft.EntityFrameworkCore;
using Pos.Core.Settings;

namespace Pos.Infrastructure.Persistence;

/// <summary>
/// Device-local persistence for the shop's identity and the POS preferences. Both live on the
/// store row. No row yet means the shop was never set up; reads then return blank details or
/// the preferences' defaults rather than inventing a row.
/// </summary>
public sealed class StoreSetupStore(DbContextOptions<PosDbContext> options) : IStoreSetup, IPosPreferences
{
    public async Task<StoreInfo> GetInfoAsync(CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        var store = await db.Store.AsNoTracking().FirstOrDefaultAsync(ct);
        if (store is null)
            return new StoreInfo(string.Empty, null, Array.Empty<string>(), Array.Empty<string>(), null, null);
        return new StoreInfo(
            store.Name,
            store.Phone,
            StoreRules.Lines(store.Address),
            new[] { store.ReceiptHeader1, store.ReceiptHeader2, store.ReceiptHeader3 }
                .Where(h => !string.IsNullOrWhiteSpace(h)).Select(h => h!.Trim()).ToList(),
            StoreRules.FooterLinesOf(store.ReceiptFooter),
            ReceiptLogo.FromPbm(store.ReceiptLogo));
    }

    public async Task SaveInfoAsync(StoreInfo info, CancellationToken ct = default)
    {
        // The whole record is validated before any database work, and an invalid one throws
        // instead of being partly saved.
        if (StoreRules.Validate(info).Count > 0)
            throw new ArgumentException("The store information isn't valid.", nameof(info));
        await using var db = new PosDbContext(options);
        // A missing row is created here rather than reported as an error.
        var store = await db.Store.FirstOrDefaultAsync(ct);
        if (store is null)
        {
            store = new Core.Settings.StoreSettings { Name = info.Name.Trim() };
            db.Store.Add(store);
        }
        store.Name = info.Name.Trim();
        store.Phone = string.IsNullOrWhiteSpace(info.Phone) ? null : info.Phone.Trim();
        store.Address = info.Address.Count == 0 ? null : string.Join("\n", info.Address.Select(l => l.Trim()));
        // Only three header slots exist: a fourth line and beyond are not stored, and fewer lines
        // leave the later slots null.
        store.ReceiptHeader1 = info.Header.ElementAtOrDefault(0)?.Trim();
        store.ReceiptHeader2 = info.Header.ElementAtOrDefault(1)?.Trim();
        store.ReceiptHeader3 = info.Header.ElementAtOrDefault(2)?.Trim();
        store.ReceiptFooter = StoreRules.StoredFooter(info.Footer);
        store.ReceiptLogo = info.Logo?.ToPbm();
        await db.SaveChangesAsync(ct);
    }

    public async Task<PosPreferences> GetPreferencesAsync(CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        var store = await db.Store.AsNoTracking().FirstOrDefaultAsync(ct);
        // Stored copies outside 1..3 are clamped on read, so a stored 5 reads as 3.
        return store is null ? PosPreferences.Default : new PosPreferences(
            store.PrintReceiptByDefault,
            Math.Clamp(store.ReceiptCopies, StoreRules.CopiesMin, StoreRules.CopiesMax),
            store.AllowDiscount,
            store.RefundDiscountMode,
            store.DefaultReturnDays,
            store.ExpiryWarnDays,
            store.ScanSound,
            store.PaymentModes,
            store.ReceiptBorders);
    }

    public async Task SavePreferencesAsync(PosPreferences preferences, CancellationToken ct = default)
    {
        // Copies out of range are rejected here rather than clamped, while the day values below
        // are adjusted without an error.
        if (preferences.ReceiptCopies is < StoreRules.CopiesMin or > StoreRules.CopiesMax)
            throw new ArgumentOutOfRangeException(nameof(preferences), "Copies per receipt is 1 to 3.");
        await using var db = new PosDbContext(options);
        var store = await db.Store.FirstOrDefaultAsync(ct);
        if (store is null) throw new InvalidOperationException("The store isn't set up in the database.");
        store.PrintReceiptByDefault = preferences.PrintReceiptAfterSale;
        store.ReceiptCopies = preferences.ReceiptCopies;
        store.AllowDiscount = preferences.AllowDiscount;
        store.ScanSound = preferences.ScanSound;
        store.RefundDiscountMode = preferences.RefundMode;
        // Return days are floored at -1 and expiry warning days are held to 1..365, so 0 is stored
        // as 1 and 400 as 365.
        store.DefaultReturnDays = Math.Max(-1, preferences.DefaultReturnDays);
        store.ExpiryWarnDays = Math.Clamp(preferences.ExpiryWarnDays, 1, Core.Inventory.ExpiryRules.MaxWarnDays);
        // The stored text is what PaymentModes.Format produces from the parsed modes, not the raw
        // text passed in.
        store.PaymentModes = Core.Billing.PaymentModes.Format(Core.Billing.PaymentModes.Parse(preferences.PaymentModes));
        store.ReceiptBorders = preferences.ReceiptBorders;
        await db.SaveChangesAsync(ct);
    }
}
