/*
 * Provides one shared gate that always allows writing and every feature, and gives back the
 * caller's fallback for any limit.
 */
using Pos.Licensing;

namespace Pos.Core.Licensing;

/// <summary>Writes never stop — for tests and tools that use no real gate.</summary>
public sealed class OpenLicenceGate : ILicenceGate
{
    public static readonly OpenLicenceGate Instance = new();
    public LicenceState State { get; } = new(LicenceStatus.Active, null, null);
    public bool CanWrite => true;
    public bool Has(string feature) => true;
    public int Limit(string code, int fallback = int.MaxValue) => fallback;
    /// <summary>
    /// The state never changes, so handlers are simply discarded.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }
}
