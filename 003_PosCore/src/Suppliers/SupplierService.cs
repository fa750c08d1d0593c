/*
 * The supplier screen's directory: the list, one supplier, and one save for add and edit. A save
 * first asks WhyReadOnly (the licence's write gate and the suppliers feature), then validates the
 * draft with SupplierRules, warns about a likely duplicate unless told to save anyway, and hands
 * the store the supplier with an audit entry. An edit carries the row version the form opened
 * with, so a supplier changed elsewhere in the meantime is refused rather than overwritten.
 */
using System.Globalization;
using Pos.Core.Abstractions;
using Pos.Core.Audit;
using Pos.Core.Inventory;
using Pos.Core.Licensing;

namespace Pos.Core.Suppliers;

public sealed class SupplierService : ISupplierDirectory
{
    public const string ChangedElsewhere =
        "This supplier was changed on another counter. Close the form and open it again to see the change.";
    public const string Gone = "This supplier no longer exists.";

    private readonly ISupplierStore _store;
    private readonly ISessionContext _session;
    private readonly ICounterIdentity _counter;
    private readonly IClock _clock;
    private readonly ILicenceGate _licence;

    public SupplierService(ISupplierStore store, ISessionContext session, ICounterIdentity counter,
        IClock clock, ILicenceGate? licence = null)
    {
        _store = store;
        _session = session;
        _counter = counter;
        _clock = clock;
        // Without a gate the shared open one is used, as the sibling services do.
        _licence = licence ?? OpenLicenceGate.Instance;
    }

    /// <summary>Null when suppliers can be added and changed; otherwise why not.</summary>
    public string? WhyReadOnly
    {
        get
        {
            if (!_licence.CanWrite) return "The licence is read-only, so suppliers can't be added or changed.";
            return _licence.Has("suppliers")
                ? null
                : "Suppliers isn't part of this shop's plan, so suppliers can't be added or changed. Contact us to add it.";
        }
    }

    public async Task<IReadOnlyList<SupplierListItem>> ListAsync(CancellationToken ct = default)
        => (await _store.ListAsync(ct)).Select(SupplierListItem.From).ToList();

    public Task<Supplier?> GetAsync(int id, CancellationToken ct = default) => _store.GetAsync(id, ct);

    public async Task<SaveSupplierResult> SaveAsync(
        SupplierDraft draft, int? id, uint rowVersion = 0, bool saveAnyway = false, CancellationToken ct = default)
    {
        if (WhyReadOnly is { } refused) return new SaveSupplierResult.Refused(refused);

        var (valid, errors) = SupplierRules.Validate(draft);
        if (valid is null) return new SaveSupplierResult.Invalid(errors);

        var all = await _store.ListAsync(ct);
        Supplier? before = null;
        if (id is { } existingId && (before = all.FirstOrDefault(s => s.Id == existingId)) is null)
            return new SaveSupplierResult.Refused(Gone);

        if (!saveAnyway)
        {
            var matches = SupplierRules.FindMatches(valid, all, id);
            if (matches.Count > 0) return new SaveSupplierResult.PossibleDuplicate(SupplierRules.DuplicateWarning(matches));
        }

        var now = _clock.Now.UtcDateTime;
        var user = _session.CashierName;
        if (before is null)
        {
            // The store gives the new supplier its id and code, and the audit row its key.
            var added = Apply(new Supplier { Code = string.Empty, Name = valid.Name, CreatedBy = user, CreatedAtUtc = now }, valid);
            await _store.AddAsync(added, Audit("added", SupplierRules.DescribeNew(valid), string.Empty, now), ct);
            return new SaveSupplierResult.Saved(added);
        }

        var summary = SupplierRules.DescribeChanges(before, valid);
        var changed = Apply(new Supplier
        {
            Id = before.Id, Code = before.Code, Name = valid.Name, CreatedBy = before.CreatedBy,
            CreatedAtUtc = before.CreatedAtUtc, UpdatedBy = user, UpdatedAtUtc = now,
        }, valid);
        var key = before.Id.ToString(CultureInfo.InvariantCulture);
        return await _store.UpdateAsync(changed, rowVersion, Audit("edited", summary.Length == 0 ? "No change" : summary, key, now), ct) switch
        {
            SupplierUpdate.Updated => new SaveSupplierResult.Saved(changed),
            SupplierUpdate.ChangedElsewhere => new SaveSupplierResult.Refused(ChangedElsewhere),
            _ => new SaveSupplierResult.Refused(Gone),
        };
    }

    private static Supplier Apply(Supplier s, ValidSupplier v)
    {
        s.Name = v.Name;
        s.ContactPerson = v.ContactPerson;
        s.Mobile = v.Mobile;
        s.OtherPhone = v.OtherPhone;
        s.Email = v.Email;
        s.Address = v.Address;
        s.City = v.City;
        s.Ntn = v.Ntn;
        s.Strn = v.Strn;
        s.Terms = v.Terms;
        s.CreditDays = v.CreditDays;
        s.Notes = v.Notes;
        s.IsActive = v.IsActive;
        return s;
    }

    /// <summary>A summary longer than 1000 characters is cut to its first 1000, as the sibling services do.</summary>
    private AuditEvent Audit(string action, string summary, string key, DateTime now) => new()
    {
        Entity = "supplier", EntityId = key,
        Action = action, Summary = summary.Length > 1000 ? summary[..1000] : summary,
        UserName = _session.CashierName, CounterId = _counter.CounterId, CreatedAtUtc = now,
    };
}
