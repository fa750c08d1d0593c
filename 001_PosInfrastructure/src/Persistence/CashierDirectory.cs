/*
 * Stores and checks till cashiers in PostgreSQL, and each call opens and disposes its own
 * PosDbContext built from the shared options. Reads for the management list, the sign-in list and
 * PIN checks use untracked queries. Changes load the row, apply the rule checks, then save. Owner
 * and active-status changes run inside a serializable transaction wrapped in the execution
 * strategy, so the count check and the write happen as one unit. Adding validates input, trims the
 * name and checks for a case-insensitive duplicate, and the database's unique name constraint
 * catches a racing insert.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Pos.Core.Localization;
using Pos.Core.Staff;

namespace Pos.Infrastructure.Persistence;

/// <summary>
/// Reads cashiers from the offline store.
/// </summary>
public sealed class CashierDirectory : ICashierDirectory, ICashierAdmin
{
    /// <summary>
    /// Only the options are kept, so no tracked entities or open connections carry over from one
    /// call to the next.
    /// </summary>
    private readonly DbContextOptions<PosDbContext> _options;

    public CashierDirectory(DbContextOptions<PosDbContext> options)
    {
        _options = options;
    }

    /// <summary>
    /// Everyone on the account. Nothing is cleaned up on read: a row that's
    /// wrong should still be visible and repairable from this management
    /// list rather than
    /// quietly missing.
    /// </summary>
    public async Task<IReadOnlyList<CashierAccount>> AllAsync(CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        // OrderByDescending on a bool puts true first, so active cashiers come before inactive
        // ones, each group sorted by name; an active Zoe is listed above an inactive Ann.
        return await db.Cashiers.AsNoTracking()
            .OrderByDescending(c => c.IsActive)
            .ThenBy(c => c.Name)
            .Select(c => new CashierAccount(c.Id, c.Name, c.IsActive, c.IsOwner))
            .ToListAsync(ct);
    }

    /// <inheritdoc/>
    public async Task<CashierChangeResult> SetOwnerAsync(int id, bool owner, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        // Cast to the base type so the delegate can later assign a Saved; this starting refusal is
        // what the caller gets when the id matches no row.
        var result = (CashierChangeResult)new CashierChangeResult.Refused("That cashier no longer exists.");
        // The count check reads, then writes, so on PostgreSQL
        // two concurrent demotions could each see two owners and both proceed.
        await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            // Opening the transaction inside the delegate lets a retrying strategy repeat the
            // read, the check and the write together rather than replaying only part of them.
            await using var tx = await db.Database
                .BeginTransactionAsync(IsolationLevel.Serializable, ct);
            var c = await db.Cashiers.FirstOrDefaultAsync(x => x.Id == id, ct);
            if (c is null) return;
            // Demoting someone is only refused when it would leave the shop
            // with no owners; promoting never is.
            if (!owner && c.IsOwner && c.IsActive
                && await db.Cashiers.CountAsync(x => x.IsActive && x.IsOwner, ct) <= 1)
            {
                // With two active owners the count is 2 and the demotion goes through; with one it
                // is 1 and is refused. An inactive owner fails the IsActive test, so demoting them
                // is never refused.
                result = new CashierChangeResult.Refused(
                    "At least one active cashier must be an owner.");
                return;
            }

            c.IsOwner = owner;
            await db.SaveChangesAsync(ct);
            // The commit follows the save; every early return leaves the transaction uncommitted,
            // and disposing it at the end of the delegate rolls it back.
            await tx.CommitAsync(ct);
            result = new CashierChangeResult.Saved(new CashierAccount(
                c.Id, c.Name, c.IsActive, c.IsOwner));
        });
        // Holds whatever the last run of the delegate set, or the initial refusal if the row was
        // missing.
        return result;
    }

    /// <inheritdoc/>
    public async Task<CashierChangeResult> ChangePinAsync(
        int id, string pin, string confirmPin, CancellationToken ct = default)
    {
        // Validation happens before any context is opened, so a bad or mismatched PIN never
        // touches the database.
        var errors = CashierAdminRules.ValidatePin(pin, confirmPin);
        if (errors.Count > 0) return new CashierChangeResult.Invalid(errors);

        await using var db = new PosDbContext(_options);
        var c = await db.Cashiers.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (c is null)
            return new CashierChangeResult.Refused("That cashier no longer exists.");
        // Hashed before it's stored, never before it's validated: an
        // unconfirmed mismatch must leave the stored hash untouched.
        c.PinHash = PinHasher.Hash(pin);
        // No transaction here, since a PIN change affects neither the active count nor the owner
        // count.
        await db.SaveChangesAsync(ct);
        return new CashierChangeResult.Saved(new CashierAccount(c.Id, c.Name, c.IsActive, c.IsOwner));
    }

    /// <inheritdoc/>
    public async Task<CashierChangeResult> SetActiveAsync(int id, bool active, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        var result = (CashierChangeResult)new CashierChangeResult.Refused("That cashier no longer exists.");
        // SERIALIZABLE for the same reason as SetOwnerAsync: two owners
        // deactivating each other at once could otherwise both pass this check.
        await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var tx = await db.Database
                .BeginTransactionAsync(IsolationLevel.Serializable, ct);
            var c = await db.Cashiers.FirstOrDefaultAsync(x => x.Id == id, ct);
            if (c is null) return;
            // Both refusals track the same column the signed-in list does,
            // so the overview never offers an action this check then denies.
            if (!active && c.IsActive
                && await db.Cashiers.CountAsync(x => x.IsActive, ct) <= 1)
            {
                // With a single active cashier the count is 1, so deactivating them is refused; a
                // request with active set to true skips both checks.
                result = new CashierChangeResult.Refused(
                    "At least one cashier must be able to sign in.");
                return;
            }
            // Reached only after the sign-in check passes: with three active cashiers and one
            // active owner, deactivating that owner passes the first count of 3 but fails here on
            // 1.
            if (!active && c.IsActive && c.IsOwner
                && await db.Cashiers.CountAsync(x => x.IsActive && x.IsOwner, ct) <= 1)
            {
                result = new CashierChangeResult.Refused(
                    "At least one active cashier must be an owner.");
                return;
            }

            c.IsActive = active;
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            result = new CashierChangeResult.Saved(new CashierAccount(c.Id, c.Name, c.IsActive, c.IsOwner));
        });
        return result;
    }

    /// <summary>Active cashiers only, for the sign-in picker.</summary>
    public async Task<IReadOnlyList<CashierInfo>> ListAsync(CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);

        // Unlike AllAsync, this projects to CashierInfo and includes the cashier's Language.
        return await db.Cashiers.AsNoTracking()
            .Where(c => c.IsActive)
            .OrderBy(c => c.Name)
            .Select(c => new CashierInfo(c.Id, c.Name, c.IsOwner, c.Language))
            .ToListAsync(ct);
    }

    public async Task<CashierInfo?> VerifyAsync(int cashierId, string pin, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);
        // The IsActive filter makes an inactive cashier look exactly like an unknown id: both
        // yield null.
        var c = await db.Cashiers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == cashierId && x.IsActive, ct);
        // A malformed pin just fails like a wrong one.
        return c is not null && CashierRules.IsPin(pin) && PinHasher.Verify(pin, c.PinHash)
            ? new CashierInfo(c.Id, c.Name, c.IsOwner, c.Language)
            : null;
    }

    /// <summary>
    /// Adds a cashier. Within a shop there is no owner until someone is
    /// explicitly named one, so the first person ever added is promoted;
    /// after that a new cashier is never an owner by default.
    /// </summary>
    public async Task<AddCashierResult> AddAsync(string name, string pin, string confirmPin, CancellationToken ct = default)
    {
        // Any field error returns before the name is cleaned or the database is opened.
        var errors = CashierRules.ValidateNew(name, pin, confirmPin);
        if (errors.Count > 0) return new AddCashierResult.Invalid(errors);

        // Trimmed once so the duplicate check, and the stored row, agree on
        // what the name is.
        var clean = CashierRules.CleanName(name);
        await using var db = new PosDbContext(_options);
        // The unique index on the name backstops a caller that races past
        // this check.
        if (await db.Cashiers.AnyAsync(c => c.Name.ToLower() == clean.ToLower(), ct))
            return Taken();
        // AnyAsync counts every row, inactive ones included, so only a completely empty table
        // makes the new cashier an owner.
        var cashier = new Cashier
        {
            Name = clean,
            PinHash = PinHasher.Hash(pin),
            IsOwner = !await db.Cashiers.AnyAsync(ct),
        };
        db.Cashiers.Add(cashier);
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException
                                           {
                                               // Only a violation of this named constraint becomes
                                               // a Taken result; any other save failure propagates
                                               // to the caller.
                                               ConstraintName: "ux_cashiers_name",
                                           })
        {
            // Another caller stored the same name between the check and the save.
            return Taken();
        }
        // cashier.Id is read after the save has filled in the generated key; the language in the
        // result is always English.
        return new AddCashierResult.Added(new CashierInfo(cashier.Id, cashier.Name, cashier.IsOwner, UiLanguage.English));
    }

    /// <summary>
    /// A duplicate name, found by either the pre-check or the unique index.
    /// </summary>
    private static AddCashierResult Taken() =>
        new AddCashierResult.Invalid(new Dictionary<CashierField, string>
        {
            [CashierField.Name] = "There's already a cashier with this name",
        });

    public async Task SetLanguageAsync(int cashierId, UiLanguage language, CancellationToken ct = default)
    {
        await using var db = new PosDbContext(_options);

        // A single UPDATE runs without loading the row; an unknown id changes nothing, and the
        // method completes without any signal.
        await db.Cashiers.Where(c => c.Id == cashierId)
            .ExecuteUpdateAsync(u => u.SetProperty(c => c.Language, language), ct);
    }
}
