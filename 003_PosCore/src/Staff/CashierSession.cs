/*
 * Keeps the register's store and counter and the cashier signed in at it. It raises Changed after
 * every sign-in, sign-out or language switch, so listeners can reread the state.
 */
using Pos.Core.Abstractions;
using Pos.Core.Localization;

namespace Pos.Core.Staff;

/// <summary>
/// Who is signed in at this register, and the store and counter it belongs to.
/// </summary>
public sealed class CashierSession : ISessionContext
{
	public CashierSession(string storeName, string counterName, bool isSampleData)
	{
		StoreName = storeName;
		CounterName = counterName;
		IsSample = isSampleData;
	}

	public string StoreName { get; set; }

	/// <summary>Which counter this is.</summary>
	public string CounterName { get; }

	public CashierInfo? Current { get; private set; }

	/// <summary>Empty unless someone is signed in.</summary>
	public string CashierName => Current?.Name ?? string.Empty;

	/// <summary>True when running on sample data.</summary>
	public bool IsSample { get; }

	public bool IsSignedIn => Current is not null;

	public bool IsOwner => Current?.IsOwner ?? false;

	public event EventHandler? Changed;

	public void SignIn(CashierInfo cashier)
	{
		Current = cashier;
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Switch languages without signing the cashier out.
	/// </summary>
	public void SetLanguage(UiLanguage language)
	{
		// Does nothing when no one is signed in or the language is unchanged, so Changed fires
		// only on a real switch. The record copy keeps every other field.
		if (Current is { } c && c.Language != language)
		{
			Current = c with { Language = language };
			Changed?.Invoke(this, EventArgs.Empty);
		}
	}

	public void SignOut()
	{
		// Raises Changed even if no one was signed in.
		Current = null;
		Changed?.Invoke(this, EventArgs.Empty);
	}
}
