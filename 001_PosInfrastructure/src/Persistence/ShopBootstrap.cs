/*
 * Brings a fresh database up to a usable state. EnsureCounterAsync creates this device's counter
 * row. NameStoreAsync or SetUpStoreAsync fill in the store's details through IStoreSetup, but only
 * while no name is saved. SeedCategoriesAsync adds the business type's starter categories, but
 * only into an empty table. Each step checks for existing data first, so running the whole
 * sequence on every start changes nothing once setup is done.
 */
using Microsoft.EntityFrameworkCore;
using Pos.Core.Settings;

namespace Pos.Infrastructure.Persistence;

/// <summary>
/// A new device (a fresh database) needs a store, a counter and something to sell.
/// ShopBootstrap brings the device up:
///   - Counters: one per machine, created on first run.
///   - The shop's identity: named once at setup; the owner can change it later in Settings.
///   - Categories: the starter set for the chosen business type.
/// </summary>
public static class ShopBootstrap
{
    /// <summary>
    /// Creates the counter row for counterId if it doesn't exist yet. After the explicit id,
    /// the identity sequence is moved past the highest id so a later identity insert never
    /// steps on it.
    /// </summary>
    public static async Task EnsureCounterAsync(
        DbContextOptions<PosDbContext> options, int counterId, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        // An existing row wins, and its name and number are left as they are.
        if (await db.Counters.AnyAsync(c => c.Id == counterId, ct)) return;
        // The display number is held to 1..99 while the Id stays as passed. counterId 7 gives
        // "Counter 07", counterId 150 gives Id 150 named "Counter 99", and 0 gives number 1.
        var number = Math.Clamp(counterId, 1, 99);
        db.Counters.Add(new Counter { Id = counterId, Name = $"Counter {number:00}", Number = number });
        await db.SaveChangesAsync(ct);
        // Setting the sequence to the highest id (at least 1) makes the next generated id one
        // above it, so after id 5 is inserted explicitly the sequence hands out 6 next.
        await db.Database.ExecuteSqlRawAsync(
            "select setval(pg_get_serial_sequence('counters', 'id'), greatest((select max(id) from counters), 1))", ct);
    }

    /// <summary>
    /// Names the store, but only while no name is saved yet and a name is passed in.
    /// </summary>
    public static Task<bool> NameStoreAsync(
        IStoreSetup store, string shopName, string? phone = null, CancellationToken ct = default)
        => SetUpStoreAsync(store, shopName, phone, null, null, ct);

    /// <summary>
    /// Names the store and takes the rest of its details in one save - for those who'd rather
    /// put the receipt header and address in now and not come back to Settings. Same gate as
    /// NameStoreAsync: the saved name must still be blank and `shopName` must not be. Phone,
    /// address and header are taken only where the saved details are still blank, and only
    /// if they pass validation. Returns whether anything was saved.
    /// </summary>
    public static async Task<bool> SetUpStoreAsync(
        IStoreSetup store, string shopName, string? phone,
        IReadOnlyList<string>? address, IReadOnlyList<string>? header,
        CancellationToken ct = default)
    {
        var info = await store.GetInfoAsync(ct);
        // An already named store is never renamed here, and a blank shopName saves nothing; both
        // cases return false.
        if (!string.IsNullOrWhiteSpace(info.Name) || string.IsNullOrWhiteSpace(shopName))
            return false;
        // The trimmed name is cut to its first 60 characters, so a 75-character name keeps only
        // 60.
        var named = info with { Name = shopName.Trim()[..Math.Min(shopName.Trim().Length, StoreRules.NameMax)] };
        if (string.IsNullOrWhiteSpace(named.Phone) && !string.IsNullOrWhiteSpace(phone))
        {
            var withPhone = named with { Phone = phone.Trim() };
            // Each optional field is tried on a copy and kept only if validation reports no error
            // for that field. A rejected phone, address or header is dropped while the name is
            // still saved.
            if (!StoreRules.Validate(withPhone).ContainsKey(StoreField.Phone)) named = withPhone;
        }
        if (named.Address.Count == 0 && address is { Count: > 0 })
        {
            // Lines are trimmed and blank ones removed before validation.
            var withAddress = named with { Address = address.Select(l => l.Trim()).Where(l => l.Length > 0).ToList() };
            if (!StoreRules.Validate(withAddress).ContainsKey(StoreField.Address)) named = withAddress;
        }
        if (named.Header.Count == 0 && header is { Count: > 0 })
        {
            var withHeader = named with { Header = header.Select(l => l.Trim()).Where(l => l.Length > 0).ToList() };
            if (!StoreRules.Validate(withHeader).ContainsKey(StoreField.Header)) named = withHeader;
        }
        await store.SaveInfoAsync(named, ct);
        return true;
    }

    /// <summary>
    /// Adds the starter rows for the chosen business type - but only when the shop
    /// has no categories yet, so bringing the device up again can never double them.
    /// Returns how many were added.
    /// </summary>
    public static async Task<int> SeedCategoriesAsync(
        DbContextOptions<PosDbContext> options, string businessType, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);
        if (await db.Categories.AnyAsync(ct)) return 0;
        // SortOrder follows the business type's list order starting from 1, so three starter
        // categories get 1, 2 and 3, and the method returns 3.
        var order = 1;
        foreach (var c in Pos.Licensing.BusinessTypes.Find(businessType).Categories)
            db.Categories.Add(new Core.Catalog.Category { Name = c.Name, SortOrder = order++, Tile = c.Tile });
        await db.SaveChangesAsync(ct);
        return order - 1;
    }
}
