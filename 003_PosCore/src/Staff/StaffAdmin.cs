/*
 * Holds the PIN-free staff list entry, the rule messages, the PIN check used when staff change,
 * and the admin contract whose methods report success, field errors or a refusal. ValidatePin's
 * errors fit the Invalid cases of both result types. SetOwnerAsync refuses unless an
 * implementation overrides it.
 */
using Pos.Core.Localization;

namespace Pos.Core.Staff;

/// <summary>
/// A cashier's account, without the PIN, for the list of staff.
/// </summary>
public sealed record CashierAccount(int Id, string Name, bool IsActive, bool IsOwner = false)
{
	/// <summary>
	/// The letters shown where there is no room for the name.
	/// </summary>
	public string Initials => new CashierInfo(Id, Name, false, UiLanguage.English).Initials;
}

/// <summary>
/// The rules for changing the staff, and the messages shown when one is broken.
/// </summary>
public static class CashierAdminRules
{
	public const string LastCashier  = "At least one cashier must be able to sign in.";
	public const string Yourself     = "You can't turn yourself off while you are signed in.";
	public const string Gone         = "That cashier no longer exists.";
	public const string LastOwner    = "At least one active cashier must be an owner.";
	public const string OwnersChangeOwners = "Only an owner can make someone an owner.";

	/// <summary>
	/// Returns at most one error. A PIN failing CashierRules.IsPin is reported without checking the
	/// confirmation. Only a valid PIN that differs from confirm gets a ConfirmPin error. An empty
	/// dictionary means both checks passed.
	/// </summary>
	public static IReadOnlyDictionary<CashierField, string> ValidatePin(string pin, string confirm)
	{
		var errors = new Dictionary<CashierField, string>();
		if (!CashierRules.IsPin(pin))    errors[CashierField.Pin]        = "Enter a 4-digit PIN";
		else if (pin != confirm)         errors[CashierField.ConfirmPin] = "The PINs don't match";
		return errors;
	}
}

/// <summary>
/// Adding and changing cashiers.
/// </summary>
public interface ICashierAdmin
{
	/// <summary>Everyone, including the deactivated.</summary>
	Task<IReadOnlyList<CashierAccount>> AllAsync(CancellationToken ct = default);

	/// <summary>
	/// Invalid carries per-field errors of the kind ValidatePin builds, and Added carries the new
	/// cashier's CashierInfo.
	/// </summary>
	Task<AddCashierResult> AddAsync(string name, string pin, string confirmPin, CancellationToken ct = default);

	Task<CashierChangeResult> ChangePinAsync(int id, string pin, string confirmPin, CancellationToken ct = default);

	/// <summary>
	/// Turning a cashier off is the change the Yourself and LastCashier messages describe.
	/// </summary>
	Task<CashierChangeResult> SetActiveAsync(int id, bool active, CancellationToken ct = default);

	/// <summary>By default owners can't be changed.</summary>
	Task<CashierChangeResult> SetOwnerAsync(int id, bool owner, CancellationToken ct = default)
		=> Task.FromResult<CashierChangeResult>(new CashierChangeResult.Refused("Owners can't be changed here."));
}
