/*
 * Deletes, adds and renames categories and lists them, each call on its own unit of work. Add and
 * rename check the name with CategoryRules against the full list loaded from that same unit of
 * work, then save the trimmed name. A duplicate that slips past the check comes back from the
 * database as a conflict and gets the same refusal. Delete refuses while any product points at the
 * category. Every other exception except cancellation becomes Failed with SaveFailed.
 */
using Pos.Core.Abstractions;

namespace Pos.Core.Catalog;

public sealed partial class CategoryAdminService
{
    public async Task<CategoryResult> DeleteAsync(int id, CancellationToken ct = default)
    {
        try
        {
            await using var uow = data.Create();
            var row = await uow.Categories.GetForUpdateAsync(id, ct);
            if (row is null) return new CategoryResult.Failed(NotFound);

            // Loads every product and counts those in this category; a count of 3 gives the
            // refusal HasProducts(3), and nothing is removed.
            var held = (await uow.Products.ListAsync(ct))
                .Count(p => p.CategoryId == id);
            if (held > 0) return new CategoryResult.Invalid(CategoryRules.HasProducts(held));

            uow.Categories.Remove(row);
            await uow.SaveChangesAsync(ct);
            return new CategoryResult.Saved(
                new CategoryInfo(row.Id, row.Name, row.SortOrder, 0, row.Tile));
        }
        catch (DataConflictException ex) when (ex.Conflict == DataConflict.InUse)
        {
            // A product was placed in this category between reading the count above and
            // committing the delete — same message as the guard above.
            return new CategoryResult.Invalid(CategoryRules.HasProducts(1));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new CategoryResult.Failed(SaveFailed);
        }
    }

    /// <summary>
    /// Listing is handed to ProductService, built here from the same factory with its other two
    /// arguments null.
    /// </summary>
    public Task<IReadOnlyList<CategoryInfo>> CategoriesAsync(CancellationToken ct = default) =>
        new ProductService(data, null, null).CategoriesAsync(ct);

    public async Task<CategoryResult> AddAsync(string name, CancellationToken ct = default)
    {
        try
        {
            await using var uow = data.Create();
            var existing = await uow.Categories.ListAsync(ct);

            // Validated against the same load the save is about to happen on, not a second read.
            var refusal = CategoryRules.Validate(name, existing);
            if (refusal is not null) return new CategoryResult.Invalid(refusal);

            // New categories go to the end: with sort orders 1, 2 and 5 the new row gets 6, and an
            // empty table starts at 1.
            int order = existing.Count == 0 ? 1 : existing.Max(c => c.SortOrder) + 1;
            // The name is stored trimmed, which matches the name NameTaken reports in the conflict
            // catch below.
            var row = new Category { Name = name.Trim(), SortOrder = order };
            uow.Categories.Add(row);
            await uow.SaveChangesAsync(ct);
            return new CategoryResult.Saved(
                new CategoryInfo(row.Id, row.Name, row.SortOrder, 0, row.Tile));
        }
        catch (DataConflictException ex) when (ex.Conflict == DataConflict.DuplicateCategoryName)
        {
            // Another writer added the same name between `ListAsync` and this save.
            // The same message `CategoryRules` gives everywhere else.
            return new CategoryResult.Invalid(CategoryRules.NameTaken(name.Trim()));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new CategoryResult.Failed(SaveFailed);
        }
    }

    public async Task<CategoryResult> RenameAsync(
        int id, string name, CancellationToken ct = default)
    {
        try
        {
            await using var uow = data.Create();

            // Exclude this row from the duplicate check — "Beer" edited to "beer" is not a
            // collision with itself (CategoryRules.Validate's `renamingId`).
            var existing = await uow.Categories.ListAsync(ct);
            var refusal = CategoryRules.Validate(name, existing, renamingId: id);
            if (refusal is not null) return new CategoryResult.Invalid(refusal);

            // Validation runs before this lookup, so a name refusal is reported even when the row
            // is already gone.
            var row = await uow.Categories.GetForUpdateAsync(id, ct);
            if (row is null) return new CategoryResult.Failed(NotFound);

            row.Name = name.Trim();
            await uow.SaveChangesAsync(ct);

            // Counted after the save so the returned row shows its real product count, where the
            // other operations report 0.
            var held = (await uow.Products.ListAsync(ct))
                .Count(p => p.CategoryId == id);
            return new CategoryResult.Saved(
                new CategoryInfo(row.Id, row.Name, row.SortOrder, held, row.Tile));
        }
        catch (DataConflictException ex) when (ex.Conflict == DataConflict.DuplicateCategoryName)
        {
            // Same race as AddAsync's identical catch.
            return new CategoryResult.Invalid(CategoryRules.NameTaken(name.Trim()));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new CategoryResult.Failed(SaveFailed);
        }
    }
}
