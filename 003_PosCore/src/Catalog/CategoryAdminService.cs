/*
 * Defines the three outcomes every category operation returns and the two shared failure messages.
 * Saved carries the row as stored, Invalid carries a refusal the user can act on, and Failed
 * covers a missing row or a save error.
 */
using Pos.Core.Abstractions;

namespace Pos.Core.Catalog;

/// <summary>
/// What a window needs to know about what just happened to a category row.
/// ViewModels match on this instead of driving <see cref="ICategoryAdmin"/> into exceptions.
/// </summary>
public abstract record CategoryResult
{
    public sealed record Saved(CategoryInfo Category) : CategoryResult;
    public sealed record Invalid(string Message) : CategoryResult;
    public sealed record Failed(string Message) : CategoryResult;
}

/// <summary>
/// The service that edits the <c>Categories</c> table: add, rename, delete, reorder and
/// the return-days limit. Every operation answers with a <see cref="CategoryResult"/>
/// instead of throwing; only cancellation is passed on.
/// </summary>
public sealed partial class CategoryAdminService(IUnitOfWorkFactory data) : ICategoryAdmin
{
    /// <summary>
    /// Every operation's catch-all returns this text, so any exception other than cancellation
    /// reaches the user as this message.
    /// </summary>
    public const string SaveFailed =
        "The category couldn't be saved. Check the connection to the store database.";

    public const string NotFound =
        "That category no longer exists. It may have been removed on another counter.";
}
