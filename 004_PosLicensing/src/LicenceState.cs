/*
 * Describes the outcome of the start-up licence check and what it permits. CanWrite is true only
 * for Active and Warning. Has needs CanWrite as well as the feature code in the licence, so
 * Unlicensed and ReadOnly turn every feature off even when a payload is present.
 */
namespace Pos.Licensing;

/// <summary>
/// What the check made of the licence file.
/// </summary>
public sealed record LicenceState(LicenceStatus Status, LicencePayload? Licence, string? Banner)
{
    /// <summary>Adding and editing stock need a valid licence; selling and credit stay open.</summary>
    public bool CanWrite => Status is LicenceStatus.Active or LicenceStatus.Warning;

    /// <summary>
    /// Whether the licence covers a feature (licensing.md section 4), counted from day one
    /// of a trial like the rest of the account. Everything stays viewable when a feature
    /// is off; the screen switches these off where they stand.
    /// </summary>
    public bool Has(string feature) => CanWrite && (Licence?.Has(feature) ?? false);

    /// <summary>
    /// Shared instance for the no-licence case; with no payload, Has is always false.
    /// </summary>
    public static readonly LicenceState Unlicensed = new(LicenceStatus.Unlicensed, null, null);
}
