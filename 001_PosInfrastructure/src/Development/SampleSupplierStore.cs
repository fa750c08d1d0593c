/*
 * Provides an in-memory supplier store that keeps the same rules as a persistent one: it numbers
 * new suppliers, records audit events and rejects updates whose version is stale. Rows are stored
 * as private copies and handed out as copies, so a caller's object never shares state with the
 * stored list. Add and update calls are counted so tests can check how often the store was written
 * to.
 */
using System.Globalization;
using Pos.Core.Audit;
using Pos.Core.Suppliers;

namespace Pos.Infrastructure.Development;

/// <summary>An in-memory supplier store for tests and for the app's development mode.
/// It behaves the same as the database store - allocates numbers, keeps history,
/// checks versions - so tests exercise the real rules.</summary>
public sealed class SampleSupplierStore : ISupplierStore
{
    /// <summary>
    /// Base time for the seeded rows: each sample supplier is created this many days later, equal
    /// to its id.
    /// </summary>
    private static readonly DateTime Added = new(2026, 11, 3, 06, 15, 0, DateTimeKind.Utc);
    private readonly List<Supplier> _rows;
    private readonly List<AuditEvent> _audit = [];

    public SampleSupplierStore(bool empty = false)
    {
        // With empty set to true the store starts with no rows; otherwise it holds eight suppliers
        // with ids 1 to 8, one of them inactive and every cash supplier without credit days.
        _rows = empty ? [] :
        [
            Make(1, "Al-Madina Traders", "Bilal Anwar", "0300 0000001", "Lahore", PaymentTerms.Credit, 30),
            Make(2, "Punjab Dairy Distributors", "Kamran Aziz", "0300 0000002", "Lahore", PaymentTerms.Cash, null),
            Make(3, "Karachi Biscuit Agency", "Umar Farooq", "0300 0000003", "Karachi", PaymentTerms.Credit, 15),
            Make(4, "Shan Spices Wholesale", "Hamza Iqbal", "0300 0000004", "Lahore", PaymentTerms.Credit, 7),
            Make(5, "Green Valley Fruit Mandi", "Zubair Ali", "0300 0000005", "Lahore", PaymentTerms.Cash, null),
            Make(6, "Mehran Household Supplies", null, "0300 0000006", "Faisalabad", PaymentTerms.Credit, 45),
            Make(7, "City Bakers", "Yasir Nadeem", "0300 0000007", "Lahore", PaymentTerms.Cash, null, active: false),
            Make(8, "Noor Cosmetics", "Maria Saleem", "0300 0000008", "Islamabad", PaymentTerms.Credit, 30),
        ];
    }

    /// <summary>
    /// Counted on every call, including updates that end as NotFound or Conflict, because the count
    /// goes up before any check.
    /// </summary>
    public int AddCalls { get; private set; }
    public int UpdateCalls { get; private set; }

    public IReadOnlyList<AuditEvent> Audit => _audit;

    private static Supplier Make(int id, string name, string? person, string mobile, string city,
        PaymentTerms terms, int? days, bool active = true) => new()
    {
        Id = id, Code = SupplierRules.FormatCode(id), Name = name, ContactPerson = person,
        Mobile = mobile, City = city, Terms = terms, CreditDays = days, IsActive = active,
        CreatedBy = "Sana Tariq", CreatedAtUtc = Added.AddDays(id),
    };

    /// <summary>
    /// Sorted by name with ordinal comparison, so upper-case letters order before lower-case ones.
    /// </summary>
    public Task<IReadOnlyList<Supplier>> ListAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<Supplier>>(_rows.OrderBy(s => s.Name, StringComparer.Ordinal)
            .Select(Copy).ToList());

    public Task<Supplier?> GetAsync(int id, CancellationToken ct = default) =>
        Task.FromResult(_rows.FirstOrDefault(s => s.Id == id) is { } r ? Copy(r) : null);

    public Task AddAsync(Supplier supplier, AuditEvent audit, CancellationToken ct = default)
    {
        AddCalls++;
        // The new id is one more than the highest id, or 1 when the store is empty; with ids 1 to
        // 8 the next is 9. The caller's object gets this id and code.
        supplier.Id = _rows.Count == 0 ? 1 : _rows.Max(s => s.Id) + 1;
        supplier.Code = SupplierRules.FormatCode(supplier.Id);
        // The invariant-culture form must match the one HistoryAsync builds, or the event would
        // never be found.
        audit.EntityId = supplier.Id.ToString(CultureInfo.InvariantCulture);
        _rows.Add(Copy(supplier));
        _audit.Add(audit);
        return Task.CompletedTask;
    }

    public Task<SupplierUpdate> UpdateAsync(Supplier changed, uint expectedVersion, AuditEvent audit,
        CancellationToken ct = default)
    {
        UpdateCalls++;
        var i = _rows.FindIndex(s => s.Id == changed.Id);
        if (i < 0) return Task.FromResult(SupplierUpdate.Missing);
        // A stale version leaves the row and the audit list untouched.
        if (_rows[i].RowVersion != expectedVersion) return Task.FromResult(SupplierUpdate.ChangedElsewhere);
        // A matching version moves forward by one, so expected version 3 becomes 4. The caller's
        // object carries the new version too.
        changed.RowVersion = expectedVersion + 1;
        _rows[i] = Copy(changed);
        _audit.Add(audit);
        return Task.FromResult(SupplierUpdate.Updated);
    }

    /// <summary>
    /// Events are kept in the order they were added, so Reverse returns the newest first.
    /// </summary>
    public Task<IReadOnlyList<AuditEvent>> HistoryAsync(int supplierId, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<AuditEvent>>(
            _audit.Where(a => a.EntityId == supplierId.ToString(CultureInfo.InvariantCulture)).Reverse().ToList());

    /// <summary>
    /// Copies each field by hand, so a property added to Supplier is dropped here unless it is also
    /// listed.
    /// </summary>
    private static Supplier Copy(Supplier s) => new()
    {
        Id = s.Id, Code = s.Code, Name = s.Name, ContactPerson = s.ContactPerson,
        Mobile = s.Mobile, OtherPhone = s.OtherPhone, Email = s.Email, Address = s.Address,
        City = s.City, Ntn = s.Ntn, Strn = s.Strn, Terms = s.Terms, CreditDays = s.CreditDays,
        Notes = s.Notes, IsActive = s.IsActive, CreatedBy = s.CreatedBy, CreatedAtUtc = s.CreatedAtUtc,
        UpdatedBy = s.UpdatedBy, UpdatedAtUtc = s.UpdatedAtUtc, RowVersion = s.RowVersion,
    };
}
