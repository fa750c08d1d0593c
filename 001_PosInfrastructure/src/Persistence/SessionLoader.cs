/*
 * Builds the startup session for the title bar from one fresh context. The first store row
 * supplies the shop name, the sample-data flag and the print preference, and the counter row
 * matching counterId supplies the counter name. Missing rows fall back to placeholder names, no
 * sample data, and printing receipts by default.
 */
using Microsoft.EntityFrameworkCore;
using Pos.Core.Settings;
using Pos.Core.Staff;

namespace Pos.Infrastructure.Persistence;

/// <summary>
/// Reads what the POS shows in its title bar: the store's name and which counter this device is.
///
/// Both live in the database, so the staff see their own shop's name and counter instead of a
/// hard-coded placeholder. Each lookup uses a fresh context. Before a counter row exists the
/// name falls back to "Counter {id} (not set up)" - and a missing store says "Store not set up".
/// </summary>
public static class SessionLoader
{
    /// <summary>
    /// The title-bar / setup state together: session names, whether what's showing is sample
    /// data, and the store's print preference. They arrive as one because it's one read too.
    /// </summary>
    public static async Task<StartupSession> LoadAsync(
        DbContextOptions<PosDbContext> options, int counterId, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(options);

        // No ordering is applied, so this takes whichever store row comes first; the setup code
        // works with a single store row.
        var store = await db.Store.AsNoTracking().FirstOrDefaultAsync(ct);
        var counter = await db.Counters.AsNoTracking().FirstOrDefaultAsync(c => c.Id == counterId, ct);
        // With no store row, printing after each sale defaults to on.
        return new StartupSession(
            new CashierSession(
                store?.Name ?? "Store not set up",
                counter?.Name ?? $"Counter {counterId} (not set up)",
                isSampleData: store?.IsSampleData ?? false),
            store?.PrintReceiptByDefault ?? true);
    }
}

/// <summary>
/// One read of the setup state: the staff-facing session names, and whether a receipt is
/// printed after each sale by default.
/// </summary>
public sealed record StartupSession(CashierSession Session, bool PrintReceiptByDefault);
