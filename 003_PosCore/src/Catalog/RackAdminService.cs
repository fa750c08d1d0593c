/*
 * Lists, adds, renames and removes racks, and each call opens its own unit of work from the
 * factory and disposes of it before returning. Each change checks the name against a freshly read
 * rack list, saves, and maps the outcome to a RackResult. Rule breaks and store conflicts become
 * Invalid. A vanished rack or any other exception becomes Failed with a fixed message. Only
 * cancellation escapes to the caller. Racks and products are linked by rack name, so product
 * counts are matched on the name string.
 */
using Pos.Core.Abstractions;

namespace Pos.Core.Catalog;

/// <summary>Adds, renames and removes the store's shelves. One counter may add a shelf while another is renaming one, so every change leads with a fresh read.</summary>
public sealed class RackAdminService : IRackAdmin
{
    private readonly IUnitOfWorkFactory _data;

    public RackAdminService(IUnitOfWorkFactory data) => _data = data;

    public const string SaveFailed = "The rack couldn't be saved. Check the connection to the store database.";
    public const string NotFound = "That rack no longer exists. It may have been removed on another counter.";

    public async Task<IReadOnlyList<RackInfo>> RacksAsync(CancellationToken ct = default)
    {
        await using var uow = _data.Create();

        var racks = await uow.Racks.ListAsync(ct);
        var products = await uow.Products.ListAsync(ct);

        // One count query instead of one per shelf – a pharmacy has dozens of racks.
        var counts = products
            .Where(p => p.RackLocation is not null)
            .GroupBy(p => p.RackLocation!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        var list = new List<RackInfo>();
        // Products are matched to racks by exact, case-sensitive name. A rack with no products is
        // absent from the dictionary, so GetValueOrDefault gives it zero.
        list.AddRange(racks.Select(r => new RackInfo(r.Id, r.Name, counts.GetValueOrDefault(r.Name))));
        return list;
    }
    public async Task<RackResult> AddAsync(string name, CancellationToken ct = default)
    {
        try
        {
            await using var uow = _data.Create();

            // Passing null as the excluded id means every existing rack competes for the name.
            var rule = RackRules.Validate(name, await uow.Racks.ListAsync(ct), null);
            if (rule is not null) return new RackResult.Invalid(rule);

            // The trimmed name is stored, so spaces the cashier types around the name never reach
            // the database.
            var rack = new Rack { Name = name.Trim() };
            uow.Racks.Add(rack);
            await uow.SaveChangesAsync(ct);
            // A new rack cannot have products yet, so its count is zero.
            return new RackResult.Saved(new RackInfo(rack.Id, rack.Name, 0));
        }
        catch (DataConflictException conflict) when (conflict.Conflict == DataConflict.DuplicateRackName)
        {
            return new RackResult.Invalid(RackRules.NameTaken(name.Trim())); // a uniqueness that only shows up once SaveChanges runs
        }
        catch (Exception exception) when (exception is not OperationCanceledException) { return new RackResult.Failed(SaveFailed); } // hardware, file and network faults arrive as far more than IOException
    }

    public async Task<RackResult> RenameAsync(int id, string name, CancellationToken ct = default)
    {
        try
        {
            await using var uow = _data.Create();

            // Validation runs before the rack is fetched, so an invalid name is reported even when
            // the rack has since been removed.
            var rule = RackRules.Validate(name, await uow.Racks.ListAsync(ct), id);
            if (rule is not null) return new RackResult.Invalid(rule);

            var rack = await uow.Racks.GetForUpdateAsync(id, ct);
            // A null here means the rack is gone by the time of this read, which is reported as
            // Failed rather than Invalid.
            if (rack is null) return new RackResult.Failed(NotFound);

            rack.Name = name.Trim();
            await uow.SaveChangesAsync(ct);

            // The count is taken after the save and is matched on the new name.
            var products = (await uow.Products.ListAsync(ct)).Count(p => p.RackLocation == rack.Name);
            return new RackResult.Saved(new RackInfo(rack.Id, rack.Name, products));
        }
        catch (DataConflictException conflict) when (conflict.Conflict == DataConflict.DuplicateRackName)
        {
            return new RackResult.Invalid(RackRules.NameTaken(name.Trim())); // a uniqueness that only shows up once SaveChanges runs
        }
        catch (Exception exception) when (exception is not OperationCanceledException) { return new RackResult.Failed(SaveFailed); } // hardware, file and network faults arrive as far more than IOException
    }

    public async Task<RackResult> DeleteAsync(int id, CancellationToken ct = default)
    {
        try
        {
            await using var uow = _data.Create();

            // The rack is fetched before the product check so that the stored name is the one used
            // for counting.
            var rack = await uow.Racks.GetForUpdateAsync(id, ct);
            if (rack is null) return new RackResult.Failed(NotFound);

            // Check first so the cashier gets the product count rather than a bare store error.
            var products = (await uow.Products.ListAsync(ct)).Count(p => p.RackLocation == rack.Name);
            if (products > 0) return new RackResult.Invalid(RackRules.HasProducts(products));

            uow.Racks.Remove(rack);
            await uow.SaveChangesAsync(ct);
            return new RackResult.Saved(new RackInfo(rack.Id, rack.Name, 0));
        }
        catch (DataConflictException conflict) when (conflict.Conflict == DataConflict.InUse)
        {
            // The store's conflict carries no product count, so the message is built with a count
            // of one.
            return new RackResult.Invalid(RackRules.HasProducts(1)); // a product still points at the shelf, so the save has no place to delete it
        }
        catch (Exception exception) when (exception is not OperationCanceledException) { return new RackResult.Failed(SaveFailed); } // hardware, file and network faults arrive as far more than IOException
    }
}
