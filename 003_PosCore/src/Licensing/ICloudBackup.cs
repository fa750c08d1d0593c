/*
 * Runs one backup of this PC's data and remembers when the last one happened, in UTC.
 */
namespace Pos.Core.Licensing;

/// <summary>The state of this PC's data backup — held apart from the licence heartbeat results, so a backup
/// answer can never overwrite a licence answer.</summary>
public interface ICloudBackup
{
    DateTime? LastBackupUtc { get; }
    Task<BackupOutcome> RunAsync(CancellationToken ct = default);
}
