/*
 * Reads and writes suppliers and their audit events, each call on its own short-lived PosDbContext
 * built from the stored options. Adds and updates run in a transaction, so a supplier change and
 * its audit event are saved together or not at all. Updates take the version the caller read
 * earlier and report NotFound, Conflict or Ok instead of throwing. Save errors go through the same
 * translation UnitOfWork uses, which turns known PostgreSQL constraint violations into domain
 * conflicts.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Pos.Core.Abstractions;
using Pos.Core.Audit;
using Pos.Core.Suppliers;

namespace Pos.Infrastructure.Persistence;

/// <summary>
/// Supplier store — opens a fresh context per call, so nothing is held
/// open between requests.
/// </summary>
public sealed class SupplierStore : ISupplierStore
{
    /// <summary>
    /// Options only, not a context: every method builds and disposes its own context, so no tracked
    /// state carries from one call to the next.
    /// </summary>
    private readonly DbContextOptions<PosDbContext> _options;

    public SupplierStore(DbContextOptions<PosDbContext> options)
    {
        _options = options;
    }

    public async Task<IReadOnlyList<Supplier>> ListAsync(
        CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        // Sorting by Name and then Id gives a stable order when two suppliers share a name.
        return await db.Suppliers
            .AsNoTracking()
            .OrderBy(s => s.Name)
            .ThenBy(s => s.Id)
            .ToListAsync(ct);
    }

    public async Task<Supplier?> GetAsync(int id,
        CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        // Untracked read that returns null when no supplier has the id.
        return await db.Suppliers
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == id, ct);
    }

    public async Task AddAsync(Supplier supplier, AuditEvent audit,
        CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // The serial id is materialised first: the code is a pure
        // function of it, so it cannot be assigned until the row has
        // an id.
        var id = await db.Database
            .SqlQueryRaw<int>(
                "select nextval(pg_get_serial_sequence('suppliers', 'id'))::int as \"Value\"")
            .SingleAsync(ct);
        // The id comes from the table's own serial sequence, so the database will not hand it out
        // again; a rolled-back add still uses up the value, so ids can have gaps.
        supplier.Id = id;
        supplier.Code = SupplierRules.FormatCode(id);
        // Invariant culture keeps the key as plain digits, the same form HistoryAsync builds when
        // it looks these events up.
        audit.EntityId = id.ToString(
            System.Globalization.CultureInfo.InvariantCulture);

        db.Suppliers.Add(supplier);
        db.AuditEvents.Add(audit);
        // If Save throws, tx is never committed, and disposing it rolls back both the supplier and
        // the audit row.
        await Save(db, ct);

        await tx.CommitAsync(ct);
    }

    public async Task<SupplierUpdate> UpdateAsync(Supplier changed,
        uint expectedVersion, AuditEvent audit,
        CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        var saved = await db.Suppliers
            .FirstOrDefaultAsync(s => s.Id == changed.Id, ct);
        // Returning here disposes the transaction without a commit, and nothing has been written.
        if (saved == null)
            return SupplierUpdate.Missing;
        // Compares against the stored row: if the caller read version 4 and another save has since
        // made it 5, Conflict is returned before any write.
        if (saved.RowVersion != expectedVersion)
            return SupplierUpdate.ChangedElsewhere;

        // Code stays put: it is fixed when the supplier is created.
        saved.Name = changed.Name;
        saved.ContactPerson = changed.ContactPerson;
        saved.Mobile = changed.Mobile;
        saved.OtherPhone = changed.OtherPhone;
        saved.Email = changed.Email;
        saved.Address = changed.Address;
        saved.City = changed.City;
        saved.Ntn = changed.Ntn;
        saved.Strn = changed.Strn;
        saved.Terms = changed.Terms;
        saved.CreditDays = changed.CreditDays;
        saved.Notes = changed.Notes;
        saved.IsActive = changed.IsActive;
        saved.UpdatedBy = changed.UpdatedBy;
        saved.UpdatedAtUtc = changed.UpdatedAtUtc;
        // Bumps from the caller's version, so 4 becomes 5.
        saved.RowVersion = expectedVersion + 1;

        db.AuditEvents.Add(audit);
        try
        {
            await Save(db, ct);
        }
        catch (ConcurrencyConflictException)
        {
            // A concurrency failure raised while saving is reported the same way as the earlier
            // mismatch, and the uncommitted transaction rolls back on disposal.
            return SupplierUpdate.ChangedElsewhere;
        }

        await tx.CommitAsync(ct);
        // The caller's object gets the new version only after the commit, so a failed update
        // leaves it at the old value.
        changed.RowVersion = saved.RowVersion;
        return SupplierUpdate.Updated;
    }

    public async Task<IReadOnlyList<AuditEvent>> HistoryAsync(
        int supplierId, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        var key = supplierId.ToString(
            System.Globalization.CultureInfo.InvariantCulture);
        // Newest first, with Id breaking ties between events that share a timestamp.
        return await db.AuditEvents
            .AsNoTracking()
            .Where(a => a.Entity == "supplier" && a.EntityId == key)
            .OrderByDescending(a => a.CreatedAtUtc)
            .ThenByDescending(a => a.Id)
            .ToListAsync(ct);
    }

    /// <summary>The standard persistence mapping — the same
    /// constraints as every other store.</summary>
    private static async Task Save(PosDbContext db, CancellationToken ct)
    {
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException ex)
        {
            throw new ConcurrencyConflictException(ex);
        }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException pg)
        {
            var mapped = UnitOfWork.Translate(pg);
            if (mapped is not null)
                throw mapped;
            // Errors that Translate does not map are rethrown unchanged, with their original
            // stack.
            throw;
        }
    }
}
