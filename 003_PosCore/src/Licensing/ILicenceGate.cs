/*
 * Gives screens a read-only view of the licence: its state, whether writes are allowed, feature
 * checks and numeric limits, plus a change event.
 */
using Pos.Licensing;

namespace Pos.Core.Licensing;

/// <summary>What a screen can ask about the licence. Pos.Core knows the data shape — features, limits, whether
/// writes are allowed today — and nothing about paths, HTTP or sessions, which is the desktop's job.</summary>
public interface ILicenceGate
{
    LicenceState State { get; }
    /// <summary>True while state+time still permit staff sign-in and changes. Reads stay allowed in every state.</summary>
    bool CanWrite { get; }

    /// <summary>
    /// Checks one feature by its code. Limit's default fallback of int.MaxValue treats a missing
    /// limit as no limit.
    /// </summary>
    bool Has(string feature);
    /// <summary>This tenant's allowance for a limit, falling back to its default.</summary>
    int Limit(string code, int fallback = int.MaxValue);

    /// <summary>Raised after every refresh, on the refresh timer's thread — a UI host marshals it onto its own.</summary>
    event EventHandler? Changed;
}
