/*
 * Reads all of the till's behaviour preferences in a single call.
 */
namespace Pos.Core.Settings;

/// <summary>Everything the till reads about how it behaves. One call returns them all, so a session refresh reads
/// the store once.</summary>
public interface IPosPreferences
{
    Task<PosPreferences> GetPreferencesAsync(CancellationToken ct = default);
}
