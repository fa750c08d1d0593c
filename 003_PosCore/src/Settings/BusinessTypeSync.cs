/*
 * Copies the licence's business type into the saved shop profile whenever the two differ. Start
 * hooks the licence's Changed event so that every new load runs SyncAsync in the background.
 * SyncAsync can also be called directly. TypeChanged subscribers hear the new code only after the
 * store reports a successful save.
 */
using Pos.Core.Licensing;
using Pos.Licensing;

namespace Pos.Core.Settings;

/// <summary>
/// Keeps the saved business type in step with what the local license says. The license's own
/// business type wins, so a switch is made with a new license rather than inside the app.
/// </summary>
public sealed class BusinessTypeSync
{
    /// <summary>Raised with the code the saved business type was changed to.</summary>
    public event Action<string>? TypeChanged;

    private readonly ILicenceGate _licence;
    private readonly IBusinessProfileStore _store;

    public BusinessTypeSync(ILicenceGate licence, IBusinessProfileStore store)
    {
        _licence = licence;
        _store = store;
    }

    /// <summary>Watches the licence for a new load and syncs when one arrives.</summary>
    public void Start() => _licence.Changed += (_, _) => _ = SyncAsync();

    /// <summary>
    /// Saves the licence's business type when the shop's one is something else. True when a
    /// switch happened.
    /// </summary>
    public async Task<bool> SyncAsync(CancellationToken ct = default)
    {
        var licenceType = _licence.State.Licence?.BusinessType;
        if (string.IsNullOrEmpty(licenceType)) return false;

        var code = BusinessTypes.Find(licenceType).Code;
        try
        {
            var profile = await _store.GetAsync(ct);
            // If the types already match, or the store reports that the save failed, the method
            // returns false without raising TypeChanged.
            if (string.Equals(profile.BusinessType, code, StringComparison.Ordinal) ||
                !await _store.SaveTypeAsync(code, ct))
            {
                return false;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }

        TypeChanged?.Invoke(code);
        return true;
    }
}
