/*
 * Lets the settings screen check, save or discard any section through one contract, whatever that
 * section edits.
 */
namespace Pos.Presentation.Settings;

/// <summary>
/// The few things <see cref="SettingsViewModel"/> needs to ask of a section it
/// owns without knowing what kind it is.
/// </summary>
public interface ISettingsSection
{
    /// <summary>
    /// True while the section holds edits that have not been written.
    /// </summary>
    bool IsDirty { get; }

    /// <summary>Writes any change. Returns <c>false</c> when the save was refused.</summary>
    Task<bool> SaveChangesAsync();

    /// <summary>
    /// Takes the section back to what the store holds, for leaving it
    /// without saving.
    /// </summary>
    void DiscardChanges();
}
