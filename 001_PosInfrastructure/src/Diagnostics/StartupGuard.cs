/*
 * Decides whether this PC's next start should draw with the processor rather than the graphics
 * card, using two files in a per-PC folder: a JSON marker written before the window appears and
 * deleted after, and a flag file whose mere existence means safe graphics is on. BeginStart reads
 * the marker left by the previous attempt; if that process is gone, the attempt is treated as
 * having died before showing its window and the flag is created. StartFinished deletes the marker
 * once a window shows, and RecordCrash creates the flag directly when an exception chain carries a
 * graphics HRESULT. All file access is filtered so that file errors are swallowed and startup
 * continues.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Pos.Infrastructure.Diagnostics;

/// <summary>
/// Remembers whether the last attempt to start POS Desktop actually showed a window, so a PC
/// whose graphics driver cannot draw the window starts on the next attempt instead of never.
/// </summary>
/// <remarks>
/// <para>
/// When the flag file in <see cref="SafeGraphicsPath"/> exists, the app is started with the
/// processor doing the drawing.
/// </para>
/// <para>
/// Everything here is best effort. A file that cannot be read, written, or deleted never stops the
/// app from starting — the guard would rather miss a fallback than add a way to fail.
/// </para>
/// </remarks>
public sealed class StartupGuard
{
    /// <summary>The log is capped so a PC that crashes every few seconds cannot fill its disk with it.</summary>
    public const long MaxLogBytes = 512 * 1024;

    /// <summary>The upper 16 bits of an HRESULT from Direct3D.</summary>
    private const uint Direct3DErrors = 0x88760000;

    /// <summary>The upper 16 bits of an HRESULT from DXGI.</summary>
    private const uint DxgiErrors = 0x887A0000;

    /// <summary>The upper 16 bits of an HRESULT from the Windows imaging component.</summary>
    private const uint ImagingErrors = 0x88980000;

    /// <summary>
    /// Takes a process id and its recorded start time and answers whether that attempt is still
    /// alive; tests can replace it.
    /// </summary>
    private readonly Func<int, DateTime, bool> _isStillRunning;
    /// <summary>
    /// Used for the log and flag file timestamps, so tests can fix the time.
    /// </summary>
    private readonly Func<DateTime> _utcNow;

    /// <summary>The log file that was last written to.</summary>
    public string LogPath { get; private set; } = "";

    /// <param name="folder">The per-PC folder that already holds the database path and the counter config.</param>
    /// <param name="isStillRunning">Whether a previous attempt is still running. Defaults to looking at the live process list.</param>
    /// <param name="utcNow">The clock. Defaults to <see cref="DateTime.UtcNow"/>; injectable so tests do not sleep.</param>
    public StartupGuard(string folder, Func<int, DateTime, bool>? isStillRunning = null, Func<DateTime>? utcNow = null)
    {
        Folder = folder;
        // With no override, the live process list is checked, matching both name and start time.
        _isStillRunning = isStillRunning ?? IsAppStillRunning;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>The default guard for this PC, in the same place POS Desktop already keeps its own settings.</summary>
    public static StartupGuard ForThisPc()
    {
        // Shares the folder the app already uses for its counter config, so the marker, flag and
        // logs sit next to those settings.
        return new StartupGuard(Pos.Infrastructure.Database.CounterConfigStore.AppFolder);
    }

    /// <summary>The per-PC folder everything below lives in.</summary>
    public string Folder { get; }

    /// <summary>Where the diagnostic log goes (under <see cref="Folder"/>).</summary>
    private string LogFolder => Path.Combine(Folder, "logs");

    /// <summary>The file that says the last attempt is still in progress.</summary>
    private string MarkerPath => Path.Combine(Folder, "starting.json");

    /// <summary>The presence of this file turns the safe graphics fallback on. Delete it to go back.</summary>
    public string SafeGraphicsPath => Path.Combine(Folder, "safe-graphics");

    /// <summary>True when this PC starts with the software renderer.</summary>
    public bool SafeGraphics => File.Exists(SafeGraphicsPath);

    /// <summary>
    /// Called before the window is shown. Records this attempt and, when the previous attempt left
    /// its marker behind and is no longer running, turns <see cref="SafeGraphics"/> on: that attempt
    /// ended without ever showing a window.
    /// </summary>
    public bool BeginStart(int processId, DateTime processStartUtc)
    {
        try
        {
            var previous = ReadMarker();
            if (previous is not null)
            {
                // A previous process that is still alive means a second instance is starting, not
                // a failed one, so nothing changes. An existing flag is left alone, so the log and
                // flag text are not written again.
                var neverShowedAWindow = !_isStillRunning(previous.ProcessId, previous.StartedUtc) && !SafeGraphics;
                if (neverShowedAWindow)
                {
                    TurnOnSafeGraphics($"the start at {previous.StartedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss} never showed a window");
                }
            }

            // The marker is always overwritten with this attempt, so only the newest start is ever
            // judged on the next launch.
            Directory.CreateDirectory(Folder);
            File.WriteAllText(MarkerPath, JsonSerializer.Serialize(new Marker(processId, processStartUtc)));
        }
        catch (Exception ex) when (IsFileProblem(ex))
        {
        }
        // The file is read again here, so the result reflects whether the flag actually exists
        // even if a write above failed.
        return SafeGraphics;
    }

    /// <summary>Called once the window has been shown, which is the proof a start worked.</summary>
    public void StartFinished()
    {
        try
        {
            // A missing marker is not an error here, so this can run more than once, for example
            // from RecordCrash and again after the window shows.
            File.Delete(MarkerPath);
        }
        catch (Exception ex) when (IsFileProblem(ex))
        {
        }
    }

    /// <summary>
    /// Writes the failure to the log and, when it is a graphics failure and the safe graphics
    /// renderer is not already on, turns it on for this PC and lets the next start use it.
    /// </summary>
    public bool RecordCrash(Exception error, string where)
    {
        // Logging comes first, so the crash is recorded even if turning on the fallback fails.
        Log($"CRASH ({where}){Environment.NewLine}{error}");

        if (IsGraphicsFailure(error) && !SafeGraphics)
        {
            TurnOnSafeGraphics($"the graphics driver failed: {error.GetType().Name} 0x{error.HResult:X8}");
            // This is true only when the flag file was really written; the marker stays, so a
            // start that died before the window showed is caught too.
            return SafeGraphics;
        }

        if (!IsGraphicsFailure(error))
        {
            // A crash that is not a graphics failure must not leave the marker behind, or the next,
            // healthy start would look like one that went missing. A graphics failure leaves the
            // marker: the fallback still has to start once, and its own StartFinished proves it did.
            StartFinished();
        }

        return false;
    }

    /// <summary>
    /// Appends a timestamped line to the startup log, falling back to the temp folder when the
    /// app folder cannot be written.
    /// </summary>
    public void Log(string text)
    {
        var line = $"{_utcNow().ToLocalTime():yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}";

        // The app folder is tried first and the temp folder second. LogPath records whichever
        // worked; if both fail, the line is dropped and LogPath keeps its old value.
        foreach (var root in new[] { LogFolder, Path.Combine(Path.GetTempPath(), "PosDesktop") })
        {
            try
            {
                Directory.CreateDirectory(root);
                var path = Path.Combine(root, "startup.log");
                // The size is checked before appending, so the live file can pass MaxLogBytes by
                // one line. Rotation keeps one older file, which it overwrites, so disk use stays
                // near twice the cap.
                if (File.Exists(path) && new FileInfo(path).Length > MaxLogBytes)
                {
                    File.Move(path, Path.Combine(root, "startup.old.log"), overwrite: true);
                }
                File.AppendAllText(path, line, Encoding.UTF8);
                LogPath = path;
                return;
            }
            catch (Exception ex) when (IsFileProblem(ex))
            {
                // Try the next folder: the install folder may be read only.
            }
        }
    }

    /// <summary>
    /// True when the error, or any error inside it, carries a Direct3D, DXGI or imaging
    /// <c>HRESULT</c>. The processor can draw the same window, so the fallback is worth trying once.
    /// </summary>
    public static bool IsGraphicsFailure(Exception error)
    {
        for (var current = error; current is not null; current = current.InnerException)
        {
            // Masking keeps the upper 16 bits, so any HResult in one of the three named ranges
            // matches its constant, whatever its lower code.
            var facility = (uint)current.HResult & 0xFFFF0000;
            if (facility is Direct3DErrors or DxgiErrors or ImagingErrors)
            {
                return true;
            }

            // The loop follows only the single InnerException chain. Recursing here also checks
            // every inner error of an aggregate, not just its first.
            if (current is AggregateException aggregate && aggregate.InnerExceptions.Any(IsGraphicsFailure))
            {
                return true;
            }
        }

        return false;
    }

    private void TurnOnSafeGraphics(string reason)
    {
        try
        {
            // Only the flag file's existence matters to SafeGraphics; the text just tells a
            // technician why it is there and how to undo it.
            Directory.CreateDirectory(Folder);
            File.WriteAllText(
                SafeGraphicsPath,
                $"POS Desktop draws with the processor on this PC (safe graphics) because {reason}.{Environment.NewLine}"
                + $"Turned on {_utcNow().ToLocalTime():yyyy-MM-dd HH:mm:ss}. Delete this file to use the graphics card again.{Environment.NewLine}");
            // The log line comes after the write, so the log claims the fallback only when the
            // flag file was created.
            Log($"Safe graphics turned on: {reason}.");
        }
        catch (Exception ex) when (IsFileProblem(ex))
        {
        }
    }

    private Marker? ReadMarker()
    {
        // No marker means the last start either finished or never ran, so there is nothing to
        // judge.
        if (!File.Exists(MarkerPath))
        {
            return null;
        }

        try
        {
            // Only corrupt JSON is treated as no marker. Read errors go up to BeginStart's filter,
            // and a literal JSON null also gives null.
            return JsonSerializer.Deserialize<Marker>(File.ReadAllText(MarkerPath));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>True when the process is running and is the same install (a reused process id does not count).</summary>
    private static bool IsAppStillRunning(int processId, DateTime startedUtc)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            // A matching name alone is not enough, because ids are reused. The start times must
            // agree within 5 seconds, so a marker at 10:00:00 and a process started at 10:00:03
            // count as the same attempt.
            return string.Equals(process.ProcessName, Process.GetCurrentProcess().ProcessName, StringComparison.OrdinalIgnoreCase)
                && Math.Abs((process.StartTime.ToUniversalTime() - startedUtc).TotalSeconds) < 5;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // An id with no process, or one whose details cannot be read, counts as not running,
            // which allows the fallback.
            return false;
        }
    }

    private static bool IsFileProblem(Exception ex)
    {
        // Only these file and permission errors are swallowed by the callers; any other exception
        // still reaches the app.
        return ex is IOException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException;
    }

    /// <summary>
    /// What one start attempt left behind. The start time is recorded too, so an unrelated process
    /// that reused the same process id does not look like the same attempt.
    /// </summary>
    private sealed record Marker(int ProcessId, DateTime StartedUtc);
}
