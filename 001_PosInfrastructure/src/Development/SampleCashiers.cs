/*
 * Keeps cashiers in memory for sign-in and admin. Each entry pairs a CashierInfo with its PIN.
 * Deactivation lives in a separate id set, so every read checks both. The admin methods keep three
 * rules: at least one active cashier, at least one active owner, and names unique regardless of
 * case. The first cashier added to an empty list becomes an owner. VerifyAsync and ListAsync both
 * leave out deactivated cashiers.
 */
using Pos.Core.Localization;
using Pos.Core.Staff;

namespace Pos.Infrastructure.Development;

/// <summary>
/// Cashiers for the dev build - the same people the rest of the sample data names, so
/// ringing up and signing in as each other works. Empty makes the first-run picker.
/// </summary>
public sealed class SampleCashiers : ICashierDirectory, ICashierAdmin
{
    // Id, name, pin - ids match SampleHistory's cashier ids so sale history still
    // names who rang it up.
    private readonly List<(CashierInfo C, string Pin)> _cashiers;
    /// <summary>
    /// Ids of deactivated cashiers. Their records stay in _cashiers, so AllAsync still lists them
    /// and their ids are not reused.
    /// </summary>
    private readonly HashSet<int> _off = [];

    public SampleCashiers(bool empty = false)
    {
        // Ids run from 1 in SampleHistory order, and only the first is an owner; three entries
        // become ids 1, 2 and 3, with 1 as owner.
        _cashiers = empty
            ? new()
            : SampleHistory.Cashiers
                .Select((c, i) => (new CashierInfo(i + 1, c.Name, IsOwner: i == 0), c.Pin))
                .ToList();
    }

    /// <summary>
    /// An unknown id yields the default tuple, whose C is null, so it reads as not an owner rather
    /// than throwing.
    /// </summary>
    private bool Owner(int id) => _cashiers.FirstOrDefault(c => c.C.Id == id).C?.IsOwner == true;

    /// <summary>
    /// Uses First, so the id must exist; every caller checks this before calling. IsActive is taken
    /// from _off, not from the record.
    /// </summary>
    private CashierAccount Account(int id)
    {
        var c = _cashiers.First(x => x.C.Id == id).C;
        return new CashierAccount(id, c.Name, IsActive: !_off.Contains(id), IsOwner: c.IsOwner);
    }

    public Task<CashierChangeResult> SetOwnerAsync(int id, bool owner, CancellationToken ct = default)
    {
        var i = _cashiers.FindIndex(c => c.C.Id == id);
        if (i < 0) return Task.FromResult<CashierChangeResult>(new CashierChangeResult.Refused("That cashier no longer exists."));
        // Counts only active owners. With owner 1 active and owner 2 deactivated, removing owner
        // status from 1 finds one owner and is refused.
        if (!owner && Owner(id) && _cashiers.Count(c => c.C.IsOwner && !_off.Contains(c.C.Id)) <= 1)
            return Task.FromResult<CashierChangeResult>(new CashierChangeResult.Refused("At least one active cashier must be an owner."));

        // The record is copied with its new flag, and the whole tuple slot is replaced, since list
        // elements are values.
        _cashiers[i] = (_cashiers[i].C with { IsOwner = owner }, _cashiers[i].Pin);
        return Task.FromResult<CashierChangeResult>(new CashierChangeResult.Saved(Account(id)));
    }

    /// <summary>
    /// Deactivated cashiers are left out, so the sign-in picker offers only people who can sign in.
    /// </summary>
    public Task<IReadOnlyList<CashierInfo>> ListAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<CashierInfo>>(_cashiers
            .Where(c => !_off.Contains(c.C.Id))
            .Select(c => c.C)
            .OrderBy(c => c.Name, StringComparer.CurrentCulture)
            .ToList());

    public Task SetLanguageAsync(int cashierId, UiLanguage language, CancellationToken ct = default)
    {
        var i = _cashiers.FindIndex(c => c.C.Id == cashierId);
        // An unknown id is silently ignored.
        if (i >= 0) _cashiers[i] = (_cashiers[i].C with { Language = language }, _cashiers[i].Pin);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A deactivated cashier gets null even with the right PIN; an unknown id or a wrong PIN also
    /// yields null through the default tuple.
    /// </summary>
    public Task<CashierInfo?> VerifyAsync(int cashierId, string pin, CancellationToken ct = default)
        => Task.FromResult(_off.Contains(cashierId)
            ? null
            : _cashiers.FirstOrDefault(c => c.C.Id == cashierId && c.Pin == pin).C);

    /// <summary>
    /// Active cashiers first, then by name in the current culture.
    /// </summary>
    public Task<IReadOnlyList<CashierAccount>> AllAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<CashierAccount>>(
            _cashiers.Select(c => Account(c.C.Id))
                .OrderByDescending(c => c.IsActive)
                .ThenBy(c => c.Name, StringComparer.CurrentCulture)
                .ToList());

    public Task<CashierChangeResult> ChangePinAsync(int id, string pin, string confirmPin, CancellationToken ct = default)
    {
        // Validation runs before the existence check, so a bad PIN for an unknown id returns
        // Invalid, not Refused.
        var bad = CashierAdminRules.ValidatePin(pin, confirmPin);
        if (bad.Count > 0) return Task.FromResult<CashierChangeResult>(new CashierChangeResult.Invalid(bad));

        var i = _cashiers.FindIndex(c => c.C.Id == id);
        if (i < 0) return Task.FromResult<CashierChangeResult>(new CashierChangeResult.Refused("That cashier no longer exists."));

        _cashiers[i] = (_cashiers[i].C, pin);
        return Task.FromResult<CashierChangeResult>(new CashierChangeResult.Saved(Account(id)));
    }

    public Task<CashierChangeResult> SetActiveAsync(int id, bool active, CancellationToken ct = default)
    {
        if (_cashiers.FirstOrDefault(c => c.C.Id == id).C is null)
            return Task.FromResult<CashierChangeResult>(new CashierChangeResult.Refused("That cashier no longer exists."));
        // Applies only when switching off a currently active cashier; deactivating one already off
        // passes and leaves the set unchanged.
        if (!active && !_off.Contains(id) && _cashiers.Count(c => !_off.Contains(c.C.Id)) <= 1)
            return Task.FromResult<CashierChangeResult>(new CashierChangeResult.Refused("At least one cashier must be able to sign in."));
        // With owners 1 and 2 both active, deactivating 1 is allowed; once 2 is off, deactivating
        // 1 as well is refused.
        if (!active && Owner(id) && _cashiers.Count(c => c.C.IsOwner && !_off.Contains(c.C.Id)) <= 1)
            return Task.FromResult<CashierChangeResult>(new CashierChangeResult.Refused("At least one active cashier must be an owner."));
        // HashSet Add and Remove ignore repeats, so setting the same state twice is harmless.
        if (active) _off.Remove(id);
        else _off.Add(id);
        return Task.FromResult<CashierChangeResult>(new CashierChangeResult.Saved(Account(id)));
    }

    public Task<AddCashierResult> AddAsync(string name, string pin, string confirmPin, CancellationToken ct = default)
    {
        var bad = CashierRules.ValidateNew(name, pin, confirmPin);
        var clean = CashierRules.CleanName(name);
        // Runs only after the other rules pass, comparing the cleaned name case-insensitively
        // against every cashier, deactivated ones included. The result reports just this name
        // error.
        if (bad.Count == 0 && _cashiers.Any(c => string.Equals(c.C.Name, clean, StringComparison.OrdinalIgnoreCase)))
            bad = new Dictionary<CashierField, string> { [CashierField.Name] = "There's already a cashier with this name" };
        if (bad.Count > 0) return Task.FromResult<AddCashierResult>(new AddCashierResult.Invalid(bad));

        // The next id is the highest plus one, so ids stay unique; an empty list gives id 1 and
        // makes that cashier the owner.
        var cashier = new CashierInfo(_cashiers.Count == 0 ? 1 : _cashiers.Max(c => c.C.Id) + 1, clean,
                         IsOwner: _cashiers.Count == 0);
        _cashiers.Add((cashier, pin));
        return Task.FromResult<AddCashierResult>(new AddCashierResult.Added(cashier));
    }
}
