namespace Pos.Core.Licensing;

/// <summary>What the cloud holds for this PC, newest day first. <paramref name="Problem"/> is
/// set when the cloud couldn't be checked, which is not the same as "there are no copies".</summary>
public sealed record DailyBackupList(
    IReadOnlyList<DailyBackupChoice> Days, DateTime? LastSyncUtc, string? Problem);
