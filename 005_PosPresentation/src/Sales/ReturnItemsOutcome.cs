/*
 * Models how a return sheet ended as a closed set of records, so a caller can switch over
 * Cancelled, Refunded and Exchange. Each case carries only the data that ending has: a SaleReturn
 * and an optional receipt problem for a cash refund, or an ExchangeCredit for store credit.
 */
using Pos.Core.Sales;

namespace Pos.Presentation.Sales;

/// <summary>What a return hands back once the sheet has closed.  A closed set of outcomes
/// rather than a single <see cref="SaleReturn"/>: <c>null</c> could not tell a cancelled
/// sheet from a completed return.  <see cref="Refunded"/> is a return paid back in cash;
/// <see cref="Exchange"/> is a return turned into customer credit;
/// <see cref="Cancelled"/> is nothing at all, the sheet just shutting behind the cashier.</summary>
public abstract record ReturnItemsOutcome
{
    /// <summary>
    /// Private, so only the nested records can derive from this type. No other code can add an
    /// outcome, which keeps a switch over the three cases complete.
    /// </summary>
    private ReturnItemsOutcome() { }

    /// <summary>The cashier closed the sheet without taking a return.</summary>
    public sealed record Cancelled : ReturnItemsOutcome;

    /// <summary>The return was taken and paid back in cash.</summary>
    /// <param name="Return">The return itself.</param>
    /// <param name="ReceiptProblem">Non-null if the return went through but its receipt
    /// could not be printed.</param>
    public sealed record Refunded(SaleReturn Return, string? ReceiptProblem) : ReturnItemsOutcome;

    /// <summary>The return was taken and customer store credit issued instead.</summary>
    /// <param name="Credit">The credit that was issued.</param>
    public sealed record Exchange(ExchangeCredit Credit) : ReturnItemsOutcome;
}
