/*
 * Keeps store information and POS preferences in memory for design mode and counts successful
 * saves. Setting FailSaves makes both save methods throw before anything changes.
 */
using Pos.Core.Settings;

namespace Pos.Infrastructure.Development;

/// <summary>
/// In-memory <see cref="IStoreSetup"/> + <see cref="IPosPreferences"/> for the
/// design-mode app, using the sample receipt header.
/// <see cref="FailSaves"/> makes both kinds of save fail.
/// </summary>
public sealed class SampleStoreSetup : IStoreSetup, IPosPreferences
{
    private StoreInfo _info = new(
        "Greenfield Store",
        "000 0000 0000",
        ["Shop 1, Sample Road", "Sample Town"],
        SampleReceiptPrinterSetup.Header,
        null, null);

    private PosPreferences _preferences = PosPreferences.Default;

    /// <summary>
    /// These counters rise only on saves that get through every check.
    /// </summary>
    public int InfoSaves { get; private set; }
    public int PreferenceSaves { get; private set; }

    public bool FailSaves { get; set; }

    public Task<StoreInfo> GetInfoAsync(CancellationToken ct = default) => Task.FromResult(_info);

    public Task SaveInfoAsync(StoreInfo info, CancellationToken ct = default)
    {
        if (FailSaves)
        {
            throw new InvalidOperationException("sample database offline");
        }
        // Runs after the FailSaves check; invalid info throws and leaves the previous info in
        // place.
        if (StoreRules.Validate(info).Count > 0)
        {
            throw new ArgumentException("The store information isn't valid.", nameof(info));
        }
        // Stores the name trimmed and turns a blank phone into null.
        _info = info with { Name = info.Name.Trim(), Phone = string.IsNullOrWhiteSpace(info.Phone) ? null : info.Phone.Trim() };
        InfoSaves++;
        return Task.CompletedTask;
    }

    public Task<PosPreferences> GetPreferencesAsync(CancellationToken ct = default) => Task.FromResult(_preferences);

    public Task SavePreferencesAsync(PosPreferences preferences, CancellationToken ct = default)
    {
        if (FailSaves)
        {
            throw new InvalidOperationException("sample database offline");
        }
        // Preferences are stored as given, with no validation.
        _preferences = preferences;
        PreferenceSaves++;
        return Task.CompletedTask;
    }
}
