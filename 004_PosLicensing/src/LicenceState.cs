/*
 * Describes the outcome of the start-up licence check and what it permits. CanWrite is true only
 * for Ok and Expired. Has needs CanWrite as well as the feature code in the licence, so
 * Unlicensed, Locked and Moved turn every feature off even when a payload is present.
 */
namespace Pos.Licensing;

/// <summary>The outcome of checking the licence before the app runs (licensing.md section 5).</summary>
public enum LicenceStatus
{
    /// <summary>No licence file on the disk, or the signature is wrong: run in read-only mode.</summary>
    Unlicensed,
    /// <summary>Inside validity: full use, with <see cref="LicenceState.Banner"/> when paid time is ending.</summary>
    Ok,
    /// <summary>Past the valid-until date.</summary>
    Expired,
    /// <summary>The shop is switched off: read-only until the support fix switches it back on.</summary>
    Locked,
    /// <summary>The licence names a different device: read-only, with the device ids to send.</summary>
    Moved
}

/// <summary>
/// What the check made of the licence file.
/// </summary>
public sealed record LicenceState(LicenceStatus Status, LicencePayload? Licence, string? Banner)
{
    /// <summary>Adding (B6) and editing stock (B9, B13) need a valid licence; selling and credit stay open.</summary>
    public bool CanWrite => Status is LicenceStatus.Ok or LicenceStatus.Expired;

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
