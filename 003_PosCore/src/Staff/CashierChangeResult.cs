/*
 * Outcome of changing a cashier: saved with the account, field errors, or a refusal message for a
 * broken rule.
 */
namespace Pos.Core.Staff;

/// <summary>
/// The outcomes of changing a cashier.
/// </summary>
public abstract record CashierChangeResult
{
	private CashierChangeResult() { }

	public sealed record Saved(CashierAccount Cashier) : CashierChangeResult;

	public sealed record Invalid(IReadOnlyDictionary<CashierField, string> Errors) : CashierChangeResult;

	public sealed record Refused(string Message) : CashierChangeResult;
}
