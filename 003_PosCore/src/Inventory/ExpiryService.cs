/*
 * Reads products and batches, then the warn window, from the store one after the other, and takes
 * today's date from the clock once. It hands all three to Estimate, and the report keeps the same
 * window and date it was built with.
 */
using Pos.Core.Abstractions;

namespace Pos.Core.Inventory;

/// <summary>
/// Expiry read path: loads products and batches, then the warn window, and builds
/// the report for today's date.
/// </summary>
public sealed class ExpiryService : IExpiry
{
    private readonly IExpiryStore store;
    private readonly IClock clock;

    public ExpiryService(IExpiryStore store, IClock clock) => (this.store, this.clock) = (store, clock);

    public async Task<ExpiryReport> LoadAsync(CancellationToken ct = default)
    {
        var (products, batches) = await store.LoadAsync(ct);
        int warnDays = await store.WarnDaysAsync(ct);
        var today = DateOnly.FromDateTime(clock.Now.DateTime);
        return new ExpiryReport(ExpiryRules.Estimate(products, batches, today, warnDays), warnDays, today);
    }
}
