/*
 * Checks a release feed for a newer build, filters it by the licence's major-version cap and the
 * portal's minimum version, downloads it, and applies it either by restarting now or after the app
 * exits. The second class keeps the one version the operator chose to skip. The update manager is
 * built on first use and cached. The last check's result stays in _update so that download and
 * both apply paths act on it. Calls must run check, then download, then apply: download throws
 * without a prior check, and both apply paths do nothing until a download has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Pos.Core.Licensing;
using Pos.Infrastructure.Cloud;
using Pos.Infrastructure.Database;
using Pos.Licensing;
using Pos.Presentation.Updates;
using Velopack;
using Velopack.Sources;

namespace Pos.Desktop.Updates;

/// <summary>
/// Self-update over the Velopack feed at <see cref="FeedUrl"/>. A licence
/// capped at a major version is not offered newer majors, and the portal's
/// minimum version marks an offer strict when this copy is below it. A
/// downloaded update applies on restart, or after the app has closed.
/// </summary>
public sealed class AppUpdater : IAppUpdates
{
    private readonly ILicenceGate _licence;
    private readonly string _currentVersion;
    /// <summary>
    /// Built on first need by Manager() and reused afterwards, so the feed URL is fixed at that
    /// moment for the rest of the session.
    /// </summary>
    private UpdateManager? _manager;
    /// <summary>
    /// Result of the latest check that got as far as an offer; DownloadAsync, RestartToApply and
    /// ApplyWhenClosing all act on it.
    /// </summary>
    private UpdateInfo? _update;
    /// <summary>
    /// True only after a download of _update's target finished; a later check that finds a
    /// different target version clears it.
    /// </summary>
    private bool _downloaded;

    public AppUpdater(ILicenceGate licence, string currentVersion)
    {
        _licence = licence;
        _currentVersion = currentVersion;
    }

    /// <summary>
    /// The production update feed.
    /// </summary>
    public const string ProductionFeedUrl = "https://download.example/releases";

    /// <summary>
    /// Where updates come from, in precedence order: the
    /// <c>POS_UPDATE_URL</c> environment variable, <c>UpdateUrl</c> in
    /// cloud.json, then the production feed.
    /// </summary>
    public static string FeedUrl
    {
        get
        {
            // An empty variable counts as unset and falls through to cloud.json.
            var env = Environment.GetEnvironmentVariable("POS_UPDATE_URL");
            if (!string.IsNullOrEmpty(env)) return env;
            // cloud.json is read anew on every access of this property.
            var path = Path.Combine(CounterConfigStore.AppFolder, "cloud.json");
            try
            {
                if (File.Exists(path))
                {
                    using var json = JsonDocument.Parse(File.ReadAllText(path));
                    if (json.RootElement.TryGetProperty("UpdateUrl", out var url)
                        && url.GetString() is { Length: > 0 } value)
                    {
                        return value;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException) { }
            // Reached when cloud.json is absent, malformed, fails to read, or has an empty or
            // missing UpdateUrl.
            return ProductionFeedUrl;
        }
    }

    /// <summary>
    /// Reading this creates and caches the manager as a side effect.
    /// </summary>
    public bool IsInstalled => Manager()?.IsInstalled == true;

    private UpdateManager? Manager()
    {
        if (_manager is not null) return _manager;
        var feed = FeedUrl;
        if (feed is null) return null;
        return _manager = new UpdateManager(new SimpleWebSource(feed));
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        var manager = Manager();
        // Covers both a missing manager and a copy not run from an installation, so the update
        // calls below never run in a development build.
        if (manager?.IsInstalled != true)
            return new UpdateCheckResult.Unavailable("Updates work in the installed app (this copy runs from a development build).");

        UpdateInfo? info;
        try
        {
            // Any failure here other than out-of-memory, such as a network or feed error, becomes
            // an Unavailable result instead of an exception.
            info = await manager.CheckForUpdatesAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new UpdateCheckResult.Unavailable("Updates couldn't be checked. Check the internet connection; POS Desktop keeps working as it is.");
        }
        // Null means the feed has nothing newer; clearing _update stops an earlier offer from
        // still being downloaded or applied.
        if (info is null)
        {
            _update = null;
            return new UpdateCheckResult.UpToDate();
        }

        var target = info.TargetFullRelease;

        // The licence's version ceiling: newer major versions are not offered.
        if (_licence?.State.Licence?.MaxMajorVersion is int cap
            && target.Version.Major > cap)
        {
            // Only the major part is compared: with a cap of 2, a target of 3.0.0 is refused while
            // 2.9.4 would be offered.
            return new UpdateCheckResult.Unavailable(
                $"Your one-time licence includes updates within version {cap}.x; you have the latest of those.");
        }
        // Example: 1.6.0 was found and downloaded, then a later check finds 1.7.0, so the flag
        // drops to false and 1.7.0 must be downloaded; finding 1.6.0 again keeps the finished
        // download.
        if (_update?.TargetFullRelease.Version != target.Version) _downloaded = false;
        _update = info;

        ( var required, var message ) = await RequiredVersionAsync(ct);
        // Strict only when there is a floor and this copy is below it.
        var strict = required is not null && Version.TryParse(Strip(_currentVersion), out var current) && current < required;
        // Example: running "1.5.3-beta" against a minimum of 1.6 strips to 1.5.3, which is below
        // it, so the offer is strict; no minimum or an unparsable current version leaves it
        // non-strict.
        return new UpdateCheckResult.Available(new UpdateOffer(
            target.Version.ToString(),
            Notes(target.NotesMarkdown),
            strict,
            message));
    }

    public async Task DownloadAsync(IProgress<int> progress, CancellationToken ct = default)
    {
        if (_manager is null || _update is null)
            throw new InvalidOperationException("Nothing to download: check for updates first.");
        // The progress object is passed through its Report method as the percentage callback; if
        // the download throws, _downloaded keeps its previous value.
        await _manager.DownloadUpdatesAsync(_update, progress.Report, ct);
        _downloaded = true;
    }

    public void RestartToApply()
    {
        // Does nothing unless the current offer has been fully downloaded.
        if (_manager is not null && _update is not null && _downloaded)
            _manager.ApplyUpdatesAndRestart(_update.TargetFullRelease);
    }

    public void ApplyWhenClosing()
    {
        if (_manager is null || _update is null || !_downloaded) return;
        try
        {
            // Hands the update to a process that waits for this app to exit, then installs it
            // without UI and without starting the app again.
            _manager.WaitExitThenApplyUpdates(_update.TargetFullRelease, silent: true, restart: false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Best effort: never fail the shutdown over it.
        }
    }

    /// <summary>
    /// The portal's advertised minimum version (null any failure: the
    /// check is advisory, so an unreachable server never blocks updates).
    /// </summary>
    private static async Task<(Version? Min, string? Message)> RequiredVersionAsync(CancellationToken ct)
    {
        try
        {
            // A fresh client per check with an eight-second timeout bounds how long a slow portal
            // can hold up the check.
            using var http = new HttpClient { BaseAddress = new Uri(CloudConfig.BaseUrl), Timeout = TimeSpan.FromSeconds(8) };
            var response = await http.GetFromJsonAsync<UpdatePolicyResponse>(
                "/api/app/update-policy", new JsonSerializerOptions(JsonSerializerDefaults.Web), ct);
            var text = response?.MinimumVersion;
            // The message is kept only together with a parsable minimum; an empty or malformed
            // minimum yields (null, null), so it never makes an offer strict.
            return text is { Length: > 0 } && Version.TryParse(text, out var min) ? (min, response?.Message) : (null, null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Version strings may carry suffixes ("1.5.3+4", "1.5.3-beta");
    /// Version.TryParse accepts neither, so keep the numeric core.
    /// </summary>
    private static string Strip(string version) => version.Split(new[] { '+', '-', ' ' })[0];

    /// <summary>
    /// Release notes as short lines: markdown bullet items with bold
    /// markers removed, eight at most.
    /// </summary>
    public static IReadOnlyList<string> Notes(string? markdown)
    {
        // Null, empty or whitespace-only notes give an empty list.
        if (string.IsNullOrWhiteSpace(markdown)) return Array.Empty<string>();
        // Splitting on '\n' alone works for CRLF text because Trim also removes the '\r'. Example:
        // "  - **Faster** sync" becomes "Faster sync", while "-item" without a space and heading
        // lines are skipped.
        return markdown
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
            .Select(line => line[2..].Replace("**", string.Empty, StringComparison.Ordinal).Trim())
            .Where(line => line.Length > 0)
            .Take(8)
            .ToList();
    }
}

/// <summary>
/// Update preferences as a local JSON file next to the cloud config:
/// <c>skippedVersion</c> only.
/// </summary>
public sealed class FileUpdatePreferences : IUpdatePreferences
{
    /// <summary>
    /// updates.json sits in the same app folder as cloud.json.
    /// </summary>
    private static string FilePath => Path.Combine(CounterConfigStore.AppFolder, "updates.json");

    public string? SkippedVersion
    {
        get
        {
            // A missing or malformed file, or an I/O or access failure, reads as no skipped
            // version.
            try
            {
                if (File.Exists(FilePath))
                {
                    using var json = JsonDocument.Parse(File.ReadAllText(FilePath));
                    return json.RootElement.TryGetProperty("skippedVersion", out var skipped) ? skipped.GetString() : null;
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
            return null;
        }
        set
        {
            // Rewrites the whole file each time, and null is stored as JSON null, which reads back
            // as null. Write failures are dropped, so the skip is simply not remembered.
            try { File.WriteAllText(FilePath, JsonSerializer.Serialize(new { skippedVersion = value })); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
