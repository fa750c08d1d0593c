using Pos.Core.Localization;

namespace Pos.Core.Staff;

/// <summary>
/// Everything a PoS needs to know about its cashiers: who is on the
/// sign-in screen and whether a PIN is right.
/// </summary>
public interface ICashierDirectory
{
	/// <summary>The cashiers for the sign-in screen.</summary>
	Task<IReadOnlyList<CashierInfo>> ListAsync(CancellationToken ct = default);

	/// <summary>
	/// Check a PIN. Returns null when it isn't accepted.
	/// </summary>
	Task<CashierInfo?> VerifyAsync(int cashierId, string pin, CancellationToken ct = default);

	/// <summary>
	/// Add a cashier.
	/// </summary>
	Task<AddCashierResult> AddAsync(string name, string pin, string confirmPin, CancellationToken ct = default);

	/// <summary>
	/// Remember a cashier's language; by default nothing is stored.
	/// </summary>
	Task SetLanguageAsync(int cashierId, UiLanguage language, CancellationToken ct = default)
		=> Task.CompletedTask;
}
