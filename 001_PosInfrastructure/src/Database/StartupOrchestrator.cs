/*
 * Describes how a counter's database check ended: the outcome, a message, the migrations that were
 * applied, and optionally a backup file and extra detail. Only Ready and Migrated let the counter
 * go on to start.
 */
namespace Pos.Infrastructure.Database;

/// <summary>The complete result of opening a counter.</summary>
public sealed record StartupResult(
    StartupOutcome Outcome, string Message,
    IReadOnlyList<string> AppliedMigrations,
    string? BackupFile = null, string? Detail = null)
{
    /// <summary>
    /// Every other outcome stops the counter.
    /// </summary>
    public bool CanStart => Outcome is StartupOutcome.Ready or StartupOutcome.Migrated;
}
