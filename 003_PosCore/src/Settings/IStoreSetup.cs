namespace Pos.Core.Settings;

/// <summary>Everything the store screen reads or writes.</summary>
public interface IStoreSetup : IPosPreferences
{
    /// <summary>Everything the screen fills its fields from.</summary>
    Task<StoreInfo?> GetInfoAsync(CancellationToken ct = default);

    /// <summary>One audit entry listing the changed fields, or none when nothing changed.</summary>
    Task SaveInfoAsync(StoreInfo info, CancellationToken ct = default);

    /// <summary>Saves the till preferences.</summary>
    Task SavePreferencesAsync(PosPreferences preferences, CancellationToken ct = default);
}
