using Pos.Core.Suppliers;

namespace Pos.Core.Sales;

/// <summary>The sales totals over a date range.</summary>
/// <param name="ByMethod">The sales total split by payment method (<see cref="ISalesStore.TotalsAsync"/>).</param>
/// <param name="CashRefunded">The cash handed back over returns.</param>
public sealed record SalesTotals(
    int Bills, decimal Sales, decimal Returned,
    IReadOnlyDictionary<PaymentMethod, decimal>? ByMethod = null,
    decimal CashRefunded = 0m)
{
    /// <summary>Sales less what was returned — the net.</summary>
    public decimal Net => Sales - Returned;

    /// <summary>What this method brought in — zero when unknown.</summary>
    public decimal Received(PaymentMethod method) => ByMethod?.GetValueOrDefault(method) ?? 0m;
}
