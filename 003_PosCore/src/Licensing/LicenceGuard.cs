/*
 * Keeps the licence record for this PC and decides from it whether writing is allowed. The
 * constructor loads the record from the store and drops any licence the verifier rejects. Every
 * state comes from Evaluate, which checks the signature and then applies LicenceRules to the saved
 * times. Changes go through Persist, which updates memory and the store together, and then through
 * Set. Refresh, Activate and RenewAsync all follow this order.
 */
using Pos.Core.Abstractions;
using Pos.Licensing;

namespace Pos.Core.Licensing;

/// <summary>
/// The gate on the seller's PC. Holds the licence and how the server knows this PC, re-checks
/// both at every start, and stays closed while the licence isn't valid.
/// </summary>
public sealed class LicenceGuard : ILicenceGate, ILicenceRefresh
{
    /// <summary>How often the last-seen time is saved again while the licence is re-checked.</summary>
    public static readonly TimeSpan LastSeenSaveEvery = TimeSpan.FromHours(1);

    private readonly ILicenceStore _store;
    private readonly ICloudClient _cloud;
    private readonly LicenceVerifier _verifier;
    private readonly IClock _clock;
    private StoredLicence? _saved;
    private string? _staleOwnerEmail;

    public LicenceGuard(ILicenceStore store, ICloudClient cloud, LicenceVerifier verifier,
        IClock clock, string deviceId, string appVersion)
    {
        _store = store;
        _cloud = cloud;
        _verifier = verifier;
        _clock = clock;
        DeviceId = deviceId;
        AppVersion = appVersion;
        _saved = store.Load();
        // A stored licence this build's key doesn't accept is dropped; the owner's e-mail is
        // kept so they can sign in again.
        if (_saved is { Licence.Payload.Length: > 0 } && _verifier.Verify(_saved.Licence) is null)
        {
            _staleOwnerEmail = _saved.OwnerEmail;
            _saved = null;
        }
        // A licence with an empty payload skips the verification check above, so its record,
        // including the token and e-mail, is kept rather than dropped.
        State = Evaluate();
    }

    public string DeviceId { get; }
    public string AppVersion { get; }
    public LicenceState State { get; private set; }
    public bool CanWrite => State.CanWrite;
    /// <summary>
    /// Any status except Unlicensed counts here, including a licence that no longer verifies (ReadOnly).
    /// </summary>
    public bool IsLicensed => State.Status != LicenceStatus.Unlicensed;
    /// <summary>
    /// Falls back to the e-mail of a dropped licence so the owner can still be offered a sign-in.
    /// </summary>
    public string? OwnerEmail => _saved?.OwnerEmail ?? _staleOwnerEmail;
    public string? DeviceToken => _saved?.DeviceToken;
    public DateTime? LastCheckInUtc => _saved?.LastCheckInUtc;

    public event EventHandler? Changed;

    public bool Has(string feature) => State.Has(feature);
    public int Limit(string code, int fallback = int.MaxValue) =>
        State.Licence?.Limit(code, fallback) ?? fallback;

    /// <summary>
    /// All stored and compared times are UTC, taken from the injected clock so tests can control
    /// them.
    /// </summary>
    private DateTime Now => _clock.Now.UtcDateTime;

    /// <summary>Re-checks the stored licence, saving the last-seen time when it is missing or
    /// older than <see cref="LastSeenSaveEvery"/>.</summary>
    public void Refresh()
    {
        // Saves are throttled to once an hour. For example, if the PC was last seen at 10:00, a
        // refresh at 10:59 saves nothing and one at 11:00 saves. A record with no last-seen time
        // always saves.
        if (_saved is { } saved && (saved.LastSeenUtc is not { } seen || Now - seen >= LastSeenSaveEvery))
        {
            Persist(saved with { LastSeenUtc = Now });
        }
        // Set runs even when nothing was saved, so the state still reflects the time that has
        // passed since the last check.
        Set(Evaluate());
    }

    /// <summary>Stores the licence and device token the cloud issued on activation.</summary>
    public void Activate(ActivateResponse response, string ownerEmail)
    {
        // The e-mail is normalised before it is stored. Both the last-seen and last-check-in times
        // start at the moment of activation.
        Persist(new StoredLicence(response.Licence, response.DeviceToken,
            AccountRules.Normalise(ownerEmail), Now, Now));
        Set(Evaluate());
    }

    /// <summary>Ask the server to re-check the licence. A valid answer replaces the stored
    /// one; refusals are surfaced but don't clear local records, so a seller offline for a
    /// while keeps working — only a refusal to be asked (<c>unknown_device</c>) forgets the
    /// licence.</summary>
    public async Task<CloudResult<RenewResponse>> RenewAsync(CancellationToken ct = default)
    {
        if (_saved is not { } saved)
        {
            return CloudResult<RenewResponse>.Fail("This PC isn't activated yet.");
        }

        var result = await _cloud.RenewAsync(DeviceId, saved.DeviceToken,
            new RenewRequest(AppVersion), ct);
        // The cloud's licence must also pass local verification. An OK answer carrying a licence
        // that fails the check has no ErrorCode, so it changes nothing.
        if (result.IsOk && result.Value is { } renewed && _verifier.Verify(renewed.Licence) is not null)
        {
            Persist(saved with
            {
                Licence = renewed.Licence,
                LastCheckInUtc = Now,
                LastSeenUtc = Now,
            });
        }
        else if (result.ErrorCode == "unknown_device")
        {
            // Only the licence is blanked. The token and e-mail stay, and because the constructor
            // keeps empty payloads, the record survives later restarts.
            Persist(saved with { Licence = new SignedLicence(string.Empty, string.Empty) });
        }
        // Runs on every path, including offline answers and refusals, so the state is always
        // recalculated before the caller sees the result.
        Set(Evaluate());
        return result;
    }

    private LicenceState Evaluate()
    {
        if (_saved is not { } saved)
        {
            return LicenceState.Unlicensed;
        }
        if (_verifier.Verify(saved.Licence) is not { } payload)
        {
            return new LicenceState(LicenceStatus.ReadOnly, null,
                "This PC's licence isn't valid any more. The owner can sign in again to activate it; your records are safe.");
        }
        return LicenceRules.Evaluate(payload, true, DeviceId, Now,
            saved.LastSeenUtc, saved.LastCheckInUtc);
    }

    private void Persist(StoredLicence licence)
    {
        // Memory is updated first, so Evaluate reads the new record straight away.
        _saved = licence;
        _store.Save(licence);
    }

    private void Set(LicenceState state)
    {
        // Changed fires only when the new state differs from the previous one, so repeated
        // refreshes with the same outcome raise no event.
        var issueChanged = state != State;
        State = state;
        if (issueChanged)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
