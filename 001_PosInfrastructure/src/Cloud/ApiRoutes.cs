/*
 * Builds the cloud API paths that carry a value, so every call that names one day's backup uses
 * the same address. The day is written with the invariant culture, whatever this PC's settings.
 */
namespace Pos.Infrastructure.Cloud;

using System.Globalization;

public static class ApiRoutes
{
    /// <summary>
    /// One day's backup file: PUT uploads it and GET downloads it. For example, 5 March 2025 gives
    /// /api/backups/2025-03-05.
    /// </summary>
    public static string DailyBackupFor(DateOnly day) =>
        "/api/backups/" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
