namespace Pos.Core.Licensing;

/// <summary>One day has a backup to copy onto this PC. <paramref name="TooNew"/> means this PC
/// is older than the copy and won't open it.</summary>
public sealed record DailyBackupChoice(
    DateOnly Day, DateTime TakenAtUtc, long SizeBytes, string? DeviceName, bool TooNew);
