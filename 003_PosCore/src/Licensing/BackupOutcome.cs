namespace Pos.Core.Licensing;

/// <summary>The state the backup tab shows after a backup, and what to say about it.</summary>
/// <param name="State">which of the states this is.</param>
/// <param name="Sent">rows pushed, meaningful for <see cref="BackupState.Synced"/>.</param>
/// <param name="Message">
/// One line the cashier can act on. "Backup failed" is not one - it tells them nothing
/// about whether today's bills are safe, which is the only question they have.
/// </param>
public sealed record BackupOutcome(BackupState State, int Sent, string Message);
