/*
 * Manages daily cloud backups, one per tenant. RunIfDueAsync uploads at most once per 24 hours
 * unless forced, and ListAsync shows what is stored. RestoreAsync swaps in a chosen day's backup,
 * with optional progress text.
 */
namespace Pos.Core.Licensing;

/// <summary>Once a local day, this PC uploads one compressed backup per tenant to the cloud, so a restore
/// can pick a single business. Login-time only, with a 24-hour throttle.</summary>
public interface IDailyBackups
{
    /// <summary>
    /// Null when no upload is known.
    /// </summary>
    DateTime? LastUploadUtc { get; }
    /// <summary>The day's upload — no-op when one already landed within 24 hours, unless forced.</summary>
    Task<BackupOutcome> RunIfDueAsync(bool force = false, CancellationToken ct = default);
    /// <summary>The backups in the cloud, newest first.</summary>
    Task<DailyBackupList> ListAsync(CancellationToken ct = default);
    /// <summary>Puts the backup of <paramref name="day"/> in place of the live database. Returns the safety
    /// copy's path.</summary>
    Task<string> RestoreAsync(
        DateOnly day,
        bool keepSafetyCopy,
        IProgress<string>? progress = null,
        CancellationToken ct = default);
}
