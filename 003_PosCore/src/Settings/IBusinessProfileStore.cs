/*
 * Reads the business profile, and saves its type and its per-setting overrides separately.
 */
namespace Pos.Core.Settings;

/// <summary>The persistence behind the business profile settings: one read for the current profile and the
/// saves for its type and overrides.</summary>
public interface IBusinessProfileStore
{
    /// <summary>
    /// Returns the current profile in one read.
    /// </summary>
    Task<BusinessProfile> GetAsync(CancellationToken ct = default);
    /// <summary>`settings.override.{code}` = false|true.</summary>
    Task SaveOverridesAsync(IReadOnlyDictionary<string, bool> overrides, CancellationToken ct = default);
    /// <summary>Returns true when the value changed; unchanged means no audit entry.</summary>
    Task<bool> SaveTypeAsync(string businessType, CancellationToken ct = default);
}
