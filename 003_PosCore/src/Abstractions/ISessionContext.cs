/*
 * Gives the current store, counter and cashier names, plus a sample-data flag.
 */
namespace Pos.Core.Abstractions;

/// <summary>Who and where this store is, for screens and receipts. The clock lives in IClock.</summary>
public interface ISessionContext
{
    string StoreName { get; }
    string CounterName { get; }
    string CashierName { get; }
    /// <summary>
    /// Defaults to true unless an implementation overrides it.
    /// </summary>
    bool IsOwner => true;
    bool IsSample { get; }
}
