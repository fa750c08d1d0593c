/*
 * Result of adding a cashier: either the new cashier or per-field errors, never both.
 */
namespace Pos.Core.Staff;

/// <summary>
/// The result of trying to add a cashier.
/// </summary>
public abstract record AddCashierResult
{
	private AddCashierResult() { }

	public sealed record Added(CashierInfo Cashier) : AddCashierResult;

	public sealed record Invalid(IReadOnlyDictionary<CashierField, string> Errors) : AddCashierResult;
}
