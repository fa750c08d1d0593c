/*
 * Describes how a counter's database check ended: the outcome, a message, the migrations that were
 * applied, and optionally a backup file and extra detail. Only Ready and Updated let the counter
 * go on to start.
 */
namespace Pos.Infrastructure.Database;

/// <summary>What the counter can do after it has looked at the shop's database.</summary>
public enum StartupOutcome
{
    /// <summary>
    /// The database matched and nothing was changed.
    /// </summary>
    Ready,
    /// <summary>A new schema was installed; <see cref="StartupResult.BackupFile"/> holds the pre-update copy.</summary>
    Updated,
    /// <summary>This counter is older than the shop.</summary>
    RefusedNewerDatabase,
    /// <summary>The update ran, but something about it did not match the codebase.</summary>
    RefusedUnverifiedUpdate,
    /// <summary>The shop's schema could not be read.</summary>
    RefusedUnreadableDatabase,
    /// <summary>Something is wrong with the shop or this counter's settings.</summary>
    RefusedProblem
}

/// <summary>The complete result of opening a counter.</summary>
public sealed record StartupResult(
    StartupOutcome Outcome, string Message,
    IReadOnlyList<string> AppliedMigrations,
    string? BackupFile = null, string? Detail = null)
{
    /// <summary>
    /// All the Refused outcomes stop the counter.
    /// </summary>
    public bool CanStart => Outcome is StartupOutcome.Ready or StartupOutcome.Updated;
}
