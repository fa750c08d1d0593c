/*
 * Shows startup progress on a card. Each ShowStep call sets the status text, an "n of 5" count and
 * the progress bar, and ReportAsync also yields so the change can be drawn before startup
 * continues. The card scales and fades in once loaded, and FadeOutAndCloseAsync dissolves the
 * window while optionally fading another element in. When Motion.Enabled is false, values are set
 * directly and the window closes at once.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Pos.Core;
using Pos.Core.Localization;
using Pos.Desktop.Controls;

namespace Pos.Desktop.Views;

/// <summary>
/// Polished splash / startup window with real initialization progress.
/// </summary>
public partial class SplashWindow : Window
{
    /// <summary>
    /// A step whose value is 3 shows "3 of 5" and a bar target of 60.
    /// </summary>
    private const int Steps = 5;
    private static readonly TimeSpan BarTime = TimeSpan.FromMilliseconds(450);
    private readonly ScaleTransform _cardScale = new(1, 1);

    public SplashWindow()
    {
        InitializeComponent();
        DataContext = AppInformation.Current;
        // Motion rides a transform on the card; normal layout never changes.
        Card.RenderTransformOrigin = new Point(0.5, 0.5);
        Card.RenderTransform = _cardScale;
        Loaded += (_, _) => PlayEntrance();
    }

    /// <summary>The card rises and settles once; the window itself shows at once.</summary>
    private void PlayEntrance()
    {
        if (!Motion.Enabled) return;
        var spring = new DoubleAnimation(0.94, 1, new Duration(TimeSpan.FromMilliseconds(420)))
        {
            // BackEase overshoots slightly past 1 before settling over 420 ms, while the opacity
            // finishes sooner at 260 ms.
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 },
        };
        _cardScale.BeginAnimation(ScaleTransform.ScaleXProperty, spring);
        _cardScale.BeginAnimation(ScaleTransform.ScaleYProperty, spring);
        Card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(260))));
    }

    public async Task ReportAsync(StartupStep step)
    {
        ShowStep(step);
        // Background priority is below Render, so awaiting this empty operation lets pending
        // layout and rendering run first.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
    }

    public void ShowStep(StartupStep step)
    {
        var text = L.T(step switch
        {
            StartupStep.Initializing => "Initializing application…",
            StartupStep.CheckingDatabase => "Checking local database…",
            StartupStep.LoadingConfiguration => "Loading configuration…",
            StartupStep.PreparingWorkspace => "Preparing workspace…",
            _ => "Ready",
        });
        // Comparing first means repeating a step does not replay the fade; before Loaded the text
        // is set without it.
        if (StatusText.Text != text)
        {
            StatusText.Text = text;
            if (IsLoaded) Motion.PlayFadeIn(StatusText);
        }

        StepCount.Text = L.T($"{(int)step} of {Steps}");

        var target = 100.0 * (int)step / Steps;
        // The animation has only a To value, so it starts from the bar's current value, and a new
        // call takes over midway.
        if (Motion.Enabled)
            Bar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty,
                new DoubleAnimation(target, BarTime) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        else
            Bar.Value = target;
    }

    /// <summary>
    /// The shell fades in underneath while the splash dissolves on top of it, so
    /// there is no moment where nothing at all is on screen.
    /// </summary>
    public async Task FadeOutAndCloseAsync(UIElement? reveal = null)
    {
        if (!Motion.Enabled)
        {
            Close();
            return;
        }

        await Task.Delay(BarTime);

        var duration = new Duration(TimeSpan.FromMilliseconds(260));
        var rise = new DoubleAnimation(1.04, duration)
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        _cardScale.BeginAnimation(ScaleTransform.ScaleXProperty, rise);
        _cardScale.BeginAnimation(ScaleTransform.ScaleYProperty, rise);

        var fade = new DoubleAnimation(0, duration);
        // Close runs when the fade completes, after this method has already returned.
        fade.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fade);

        // The reveal runs 320 ms against the splash's 260 ms, so it is still rising when the
        // splash closes.
        reveal?.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(320)))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        });
    }
}
