/*
 * Hosts the shell view and stands between raw input and the shell view model. Scans go to the
 * lookup or the current screen. Shortcuts are caught in the tunnelling phase in a fixed order:
 * update prompt, calculator, lookup, then global keys. F8 waits briefly so that a press arriving
 * with a scan opens nothing. A timer refreshes the shell's clock, and a language change reapplies
 * flow direction and text.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Pos.Desktop.Controls;
using Pos.Presentation.Shell;

namespace Pos.Desktop;

public partial class MainWindow : Window
{
    private readonly DispatcherTimer _clockTimer;
    private readonly ShellViewModel _shell;

    /// <summary>How long F8 waits before opening the calculator: if scanner characters arrive meanwhile,
    /// the press opens nothing.</summary>
    private const int CalculatorDelayMs = 80;
    private DispatcherTimer? _calculatorDelay;

    /// <summary>True while the product lookup is open.</summary>
    public bool IsLookupOpen => _shell.IsLookupOpen;

    /// <summary>True while a lookup is open in the main window that shows <paramref name="view"/>.</summary>
    public static bool LookupOpenOver(DependencyObject view) =>
        Window.GetWindow(view) is MainWindow { IsLookupOpen: true };

    public MainWindow(ShellViewModel shell)
    {
        InitializeComponent();
        DataContext = shell;
        _shell = shell;

        // The language can change while the window is open — the shell doesn't restart for it.
        FlowDirection = LanguageSource.Instance.FlowDirection;
        // The handler is removed on Closed so the language event no longer reaches a closed
        // window.
        Core.Localization.L.Changed += OnLanguageChanged;
        Closed += (_, _) => Core.Localization.L.Changed -= OnLanguageChanged;

        // Ticks every five seconds at Background priority, so clock updates wait behind input
        // handling.
        _clockTimer = new DispatcherTimer(TimeSpan.FromSeconds(5), DispatcherPriority.Background, (_, _) => shell.RefreshClock(), Dispatcher);
        Loaded += (_, _) => _clockTimer.Start();
        Closed += (_, _) => _clockTimer.Stop();

        // The shell may hold the close back; it closes the window itself later through the callback.
        Closing += (_, e) =>
        {
            // A false answer cancels this close; the callback lets the shell close the window
            // later, queued on the dispatcher rather than from inside this handler.
            if (!shell.CanClose(() => Dispatcher.BeginInvoke(Close))) e.Cancel = true;
        };

        // Barcode scans go to an open lookup, otherwise to the current screen — but nowhere while signed
        // out, while an update prompt is up or while the calculator is open.
        Scanner = ScannerInputRouter.Attach(this, () =>
            shell.IsSignedIn && !shell.IsUpdatePromptVisible && !shell.IsCalculatorOpen
                ? shell.Lookup ?? shell.CurrentModule as IScanTarget
                : null);
        // While the calculator is open the router finds no target, and the scanned code is handed
        // to the calculator's UndoScan.
        Scanner.Scanned += code => { if (shell.IsCalculatorOpen) shell.Calculator.UndoScan(code); };
        Scanner.Scanned += _ => shell.ScannerUsed();

        // Keyboard shortcuts, tunnelling (PreviewKeyDown) so they work whatever has focus.
        PreviewKeyDown += (_, e) =>
        {
            // While the update prompt shows, only the keys that move through and press its buttons get
            // through; everything else is consumed so the screen underneath doesn't act on it.
            if (shell.IsUpdatePromptVisible &&
                e.Key is not (Key.Tab or Key.Enter or Key.Escape or Key.Space or Key.Left or Key.Right))
            {
                e.Handled = true;
                return;
            }
            // The prompt filter runs first, so it swallows keys even when something else already
            // handled them.
            if (e.Handled) return;

            // While the calculator is open, every key belongs to it.
            if (shell.IsCalculatorOpen)
            {
                e.Handled = CalculatorKeys.Handle(shell, e);
                return;
            }

            // The lookup is modal: nothing below it is asked.
            if (shell.Lookup is { } lookup)
            {
                e.Handled = LookupKeys.Handle(lookup, e);
                return;
            }

            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                _ = shell.OpenLookupAsync();
                e.Handled = true;
            }
            else if (e.Key == Key.F8 && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                // Snapshot of the scanner's character count; the timer compares it to tell a lone
                // F8 from one that came with scanner input.
                int typed = Scanner.CharactersSeen;
                // A repeated press drops the pending timer, so only the latest press can open the
                // calculator.
                _calculatorDelay?.Stop();
                // This constructor starts the timer at once; it fires a single time after 80 ms
                // because the callback stops it.
                _calculatorDelay = new DispatcherTimer(TimeSpan.FromMilliseconds(CalculatorDelayMs),
                    DispatcherPriority.Input, (timer, _) =>
                    {
                        ((DispatcherTimer)timer!).Stop();
                        // Scanner characters seen since the press mean it came with a scan: open nothing.
                        if (Scanner.CharactersSeen == typed && !shell.IsCalculatorOpen) shell.ToggleCalculator();
                    }, Dispatcher);
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control &&
                     e.Key is >= Key.D1 and <= Key.D9 or >= Key.NumPad1 and <= Key.NumPad9)
            {
                // Both ranges map to 1–9: NumPad3 minus NumPad0 gives 3, as does D3 minus D0. If
                // SwitchTab refuses, the key stays unhandled and reaches the focused control.
                int index = e.Key is >= Key.NumPad1 and <= Key.NumPad9 ? e.Key - Key.NumPad0 : e.Key - Key.D0;
                if (shell.SwitchTab(index)) e.Handled = true;
            }
        };
    }

    public ScannerInputRouter Scanner { get; }

    /// <summary>
    /// Invoke runs the update on the window's thread even when the change is raised elsewhere, and
    /// waits for it to finish.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e) => Dispatcher.Invoke(() =>
    {
        FlowDirection = LanguageSource.Instance.FlowDirection;
        LanguageRefresh.Apply(this);
    });
}
