/*
 * Runs the Velopack hooks, then picks hardware or software rendering from the start guard and a
 * command-line flag before the WPF app is built. Failures from background threads, the UI
 * dispatcher and startup itself all go to Report. Report logs each exception through the guard and
 * shows at most one message box. Unobserved task errors are only logged.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Pos.Core.Localization;
using Pos.Infrastructure.Diagnostics;
using Velopack;

namespace Pos.Desktop;

public static class Program
{
    /// <summary>Tracks starts and crashes on this PC and decides whether to use safe graphics; built before
    /// App so the choice applies from the window's first frame.</summary>
    public static StartupGuard? Guard { get; private set; }

    /// <summary>True once the main window has been shown: a crash from then on is an error inside the app,
    /// before it a failure to start.</summary>
    public static bool ShellShown { get; set; }

    /// <summary>The same exception can reach more than one handler, and several failures can come at once:
    /// each exception is recorded once, and only one message is shown.</summary>
    private static int s_reported;
    private static Exception? s_lastLogged;

    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack must own Main so its post-install / post-uninstall hooks can run before any UI starts.
        VelopackApp.Build().Run();

        // Assigned before any handler is attached, so Report has a guard from the first failure
        // on; while Guard is null Report does nothing.
        var guard = Guard = StartupGuard.ForThisPc();

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception error) Report(error, "background thread");
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
            guard.Log("Unobserved task error (the app kept running):" + Environment.NewLine + e.Exception);

        try
        {
            using var process = Process.GetCurrentProcess();
            // Safe graphics are chosen when the guard's start check asks for them or when
            // --safe-graphics is passed, in any letter case.
            bool safeGraphics = guard.BeginStart(process.Id, process.StartTime.ToUniversalTime()) || args.Contains("--safe-graphics", StringComparer.OrdinalIgnoreCase);
            // Set before App exists, so software rendering covers every window from its first
            // frame.
            if (safeGraphics)
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            guard.Log($"Start {AppInformation.Current.Version} · Windows {Environment.OSVersion.Version} · " +
                $"graphics tier {GraphicsTier()} · {(safeGraphics ? "safe graphics" : "graphics card")}");

            var app = new App();
            app.DispatcherUnhandledException += (_, e) => Report(e.Exception, "screen");
            app.InitializeComponent();
            app.Run();
        }
        catch (Exception error)
        {
            // Exit code 1 marks a failed start.
            Report(error, "start");
            Environment.Exit(1);
        }
    }

    /// <summary>Records the failure in the log and tells the user — once per exception, and one message in
    /// all.</summary>
    private static void Report(Exception error, string where)
    {
        var guard = Guard;
        // Only the last logged exception is remembered, so the same exception reaching a second
        // handler straight afterwards is dropped; a different one in between lets it through
        // again.
        if (guard is null || Interlocked.Exchange(ref s_lastLogged, error) == error) return;

        bool graphicsTrouble = guard.RecordCrash(error, where);

        // Once only — several failures at once don't raise a stack of message boxes.
        if (Interlocked.Exchange(ref s_reported, 1) == 1) return;

        // The wording depends on whether the main window had been shown. A paragraph about safe
        // graphics is added when RecordCrash reported graphics trouble, and the log path always
        // ends the message.
        string message = L.T(ShellShown ? "POS Desktop hit a problem and has to close. Bills already completed are saved." :
                "POS Desktop couldn't start.") +
            Environment.NewLine + Environment.NewLine +
            (graphicsTrouble ? L.T("This PC's graphics driver had a problem. POS Desktop will use safe graphics from now on: please open it again.") +
                Environment.NewLine + Environment.NewLine : "") +
            L.T("If this keeps happening, send this file to support:") + Environment.NewLine + guard.LogPath;
        try { MessageBox.Show(message, "POS Desktop", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly); }
        // The failure is already in the log; a crash handler must not crash because the message box fails.
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }

    /// <summary>The RenderCapability.Tier, for the log — "?" where it can't be read.</summary>
    private static string GraphicsTier()
    {
        // The tier sits in the high word of RenderCapability.Tier, so shifting by 16 gives 0, 1 or
        // 2.
        try { return (RenderCapability.Tier >> 16).ToString(CultureInfo.InvariantCulture); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return "?"; }
    }
}
