/*
 * The session of the branch with no database: the sample store and counter, with the sample
 * owner at the till, all marked as sample data.
 */
using Pos.Core.Abstractions;
using Pos.Infrastructure.Development;

namespace Pos.Infrastructure;

/// <summary>
/// <see cref="ISessionContext"/> for a start without a store database: the names the sample
/// stores use (Greenfield Store, <see cref="SampleSales.CounterName"/>) and the first sample
/// cashier, who is the owner.
/// </summary>
public sealed class SampleSessionContext : ISessionContext
{
    /// <summary>The sample store's name, as the sample store setup gives it.</summary>
    public string StoreName => "Greenfield Store";

    /// <summary>The one counter the sample sales are rung up at.</summary>
    public string CounterName => SampleSales.CounterName;

    /// <summary>The first sample cashier, the owner.</summary>
    public string CashierName => SampleHistory.Cashiers[0].Name;

    /// <summary>Always true: everything behind this session is sample data.</summary>
    public bool IsSample => true;
}
