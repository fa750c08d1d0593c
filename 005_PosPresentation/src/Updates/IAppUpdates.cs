namespace Pos.Presentation.Updates;

/// <summary>
/// The update seam behind the update screen. The presentation layer never sees
/// the updater itself; the app supplies the implementation.
/// </summary>
public interface IAppUpdates
{
    /// <summary>
    /// Whether this copy of the app was put in place by the installer and can be
    /// updated in place. <c>false</c> for a copy that cannot be updated, where
    /// <see cref="CheckAsync"/> is not consulted.
    /// </summary>
    bool IsInstalled { get; }

    /// <summary>
    /// Asks the server whether a newer version exists.
    /// </summary>
    Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default);

    /// <summary>
    /// Downloads the update, reporting how far it has got (0–100).
    /// </summary>
    Task DownloadAsync(IProgress<int> progress, CancellationToken ct = default);

    /// <summary>
    /// Restarts the app into the downloaded version.
    /// </summary>
    void RestartToApply();

    /// <summary>
    /// Records that the downloaded update is to be put in place when the app
    /// next closes.
    /// </summary>
    void ApplyWhenClosing();
}
