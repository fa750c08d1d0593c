/*
 * Attached boolean properties hook Loaded, IsVisibleChanged, SizeChanged and Unloaded handlers on
 * the element they are set on, and those handlers start WPF animations on opacity or on a
 * transform the helper installs as RenderTransform. Every entry point checks Enabled first. When
 * motion is off it either skips the animation or removes any running clock and leaves the element
 * at full opacity and size. ShowWhen and HideWhen share Toggle, which stores the wanted visibility
 * in the private Wanted property, so the completion handler of a hide can tell whether a later
 * show has superseded it. Spin, Sweep and Pulse always install a new transform, while the others
 * keep one only if it is already of the type they need, so helpers set together on one element can
 * displace each other's transform.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Brushes = System.Windows.Media.Brushes;

namespace Pos.Desktop.Controls
{
    /// <summary>
    /// Shared motion vocabulary: a page entrance that fades and settles, a
    /// panel that slides in from the side, animated show/hide, a sweeping
    /// shine, a spinning icon, a sliding bar and a one-shot pulse.
    /// Enabled by attaching to elements (e.g.
    /// Controls:Motion.FadeIn="True"). Motion is muted when Windows'
    /// animation preference is off or rendering is software-only.
    /// </summary>
    public static class Motion
    {
        /// <summary>
        /// One ease-out curve is shared by the fade-in, slide-in, show and pulse animations. A hide
        /// uses its own EaseIn curve, so its fade accelerates away instead.
        /// </summary>
        private static readonly IEasingFunction EaseOut = new CubicEase { EasingMode = EasingMode.EaseOut };

        /// <summary>
        /// True only when the Windows client-area animation setting is on, the render tier reports
        /// some hardware acceleration (tier above 0) and the process is not forced into software
        /// rendering. It is read on every call, so a changed setting applies to the next animation
        /// started.
        /// </summary>
        public static bool Enabled =>
            SystemParameters.ClientAreaAnimation
            && RenderCapability.Tier > 0
            && RenderOptions.ProcessRenderMode != System.Windows.Interop.RenderMode.SoftwareOnly;

        /// <summary>
        /// Setting FadeIn to true wires the element's handlers; setting it back to false does not
        /// remove them.
        /// </summary>
        public static readonly DependencyProperty FadeInProperty =
            DependencyProperty.RegisterAttached("FadeIn", typeof(bool), typeof(Motion),
                new PropertyMetadata(false, OnFadeInChanged));

        public static bool GetFadeIn(DependencyObject d) => (bool)d.GetValue(FadeInProperty);
        public static void SetFadeIn(DependencyObject d, bool value) => d.SetValue(FadeInProperty, value);

        private static void OnFadeInChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only a change to true on a FrameworkElement does anything; false, and non-framework
            // elements, return here.
            if (d is not FrameworkElement element || e.NewValue is not true)
                return;

            // The fade plays on first load and again on each later return to visible, so an
            // element that is collapsed and shown again fades in anew.
            element.Loaded += (_, _) => PlayFadeIn(element);
            element.IsVisibleChanged += (_, args) =>
            {
                if (args.NewValue is true)
                    PlayFadeIn(element);
            };
        }

        // Opacity 0→1 and up-shift 8px→0 over 0.24s, EaseOut. Animation
        // clocks never render for hidden elements, so any element that is
        // not visible skips the animation and is shown at once.
        public static void PlayFadeIn(FrameworkElement element)
        {
            // Removing the opacity clock matters because a finished or running animation from an
            // earlier fade, Show/Hide or Pulse would otherwise keep overriding the local Opacity
            // of 1.
            if (!Enabled || !element.IsVisible)
            {
                element.BeginAnimation(UIElement.OpacityProperty, null);
                element.Opacity = 1;
                return;
            }

            // An existing TranslateTransform is reused, so FadeIn and SlideIn on one element share
            // it; any other RenderTransform is replaced.
            var up = element.RenderTransform as TranslateTransform ?? new TranslateTransform();
            element.RenderTransform = up;

            var duration = new Duration(TimeSpan.FromMilliseconds(240));
            // Both animations share a duration and curve, so opacity and offset arrive together.
            // At 120ms, halfway through, the cubic ease-out has covered 1-(0.5)^3 = 87.5% of the
            // way, giving an opacity of about 0.88 and an offset of about 1px.
            element.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, duration) { EasingFunction = EaseOut });
            up.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(8, 0, duration) { EasingFunction = EaseOut });
        }

        // SlideIn shifts sideways as well as fading, while Show/HideWhen keep
        // the layout in place and record the visibility they want so a
        // re-show that lands mid-exit cancels the collapse.
        public static readonly DependencyProperty SlideInProperty =
            DependencyProperty.RegisterAttached("SlideIn", typeof(bool), typeof(Motion),
                new PropertyMetadata(false, OnSlideInChanged));

        public static bool GetSlideIn(DependencyObject d) => (bool)d.GetValue(SlideInProperty);
        public static void SetSlideIn(DependencyObject d, bool value) => d.SetValue(SlideInProperty, value);

        private static void OnSlideInChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement element || e.NewValue is not true)
                return;

            // Opacity 0→1 and a 24px shift from the right over 0.3s.
            void SlideIn()
            {
                // This is the same hidden-or-disabled shortcut as PlayFadeIn: any opacity clock is
                // removed and the element shows at full opacity without sliding.
                if (!Enabled || !element.IsVisible)
                {
                    element.BeginAnimation(UIElement.OpacityProperty, null);
                    element.Opacity = 1;
                    return;
                }

                // SlideIn animates X and FadeIn animates Y on the same shared TranslateTransform,
                // so both offsets can run at once.
                var shift = element.RenderTransform as TranslateTransform ?? new TranslateTransform();
                element.RenderTransform = shift;

                var duration = new Duration(TimeSpan.FromMilliseconds(300));
                element.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, duration) { EasingFunction = EaseOut });
                shift.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(24, 0, duration) { EasingFunction = EaseOut });
            }

            // Loaded and IsVisibleChanged both trigger a slide, as in the FadeIn wiring; the local
            // function keeps the element captured for both handlers.
            element.Loaded += (_, _) => SlideIn();
            element.IsVisibleChanged += (_, args) =>
            {
                if (args.NewValue is true)
                    SlideIn();
            };
        }

        /// <summary>
        /// ShowWhen true shows the element; false or null hides it, because the callback tests only
        /// whether NewValue is true.
        /// </summary>
        public static readonly DependencyProperty ShowWhenProperty =
            DependencyProperty.RegisterAttached("ShowWhen", typeof(bool?), typeof(Motion),
                new PropertyMetadata(null, (d, e) => Toggle(d, e.NewValue is true)));

        public static bool? GetShowWhen(DependencyObject d) => (bool?)d.GetValue(ShowWhenProperty);
        public static void SetShowWhen(DependencyObject d, bool? value) => d.SetValue(ShowWhenProperty, value);

        /// <summary>
        /// HideWhen is the inverse: true hides the element, and false or null shows it. With both
        /// set on one element, whichever changed last decides.
        /// </summary>
        public static readonly DependencyProperty HideWhenProperty =
            DependencyProperty.RegisterAttached("HideWhen", typeof(bool?), typeof(Motion),
                new PropertyMetadata(null, (d, e) => Toggle(d, e.NewValue is not true)));

        public static bool? GetHideWhen(DependencyObject d) => (bool?)d.GetValue(HideWhenProperty);
        public static void SetHideWhen(DependencyObject d, bool? value) => d.SetValue(HideWhenProperty, value);

        // Fired by whichever of the two properties changes. The wanted state
        // is recorded first so a hide whose animation is still running when
        // a show arrives does not collapse the element afterwards.
        private static void Toggle(DependencyObject d, bool show)
        {
            if (d is not FrameworkElement element)
                return;

            // This is recorded before any early return, so the hide completion handler always sees
            // the latest request, including one handled by the settled path.
            element.SetValue(WantedProperty, show);
            // A ScaleTransform left by an earlier Toggle is reused, so a show arriving mid-hide
            // can read its current scale; otherwise a new identity scale is made.
            var scale = element.RenderTransform as ScaleTransform ?? new ScaleTransform(1, 1);

            // Elements not yet loaded or without a PresentationSource take
            // the settled path: an animation clock would never start for them.
            if (!Enabled || !element.IsLoaded || PresentationSource.FromVisual(element) is null)
            {
                Settle(element, scale);
                // Visibility is set after Settle, so a shown element appears at once at full
                // opacity and size.
                element.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                return;
            }

            // Scaling about the centre keeps the 0.97 and 1.03 zooms symmetric instead of growing
            // from the top-left corner.
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            element.RenderTransform = scale;

            if (show)
            {
                // fresh is true when the element was Collapsed or Hidden, so it enters from
                // transparent at 97% size. Otherwise the show starts from current values: a hide
                // interrupted at opacity 0.4 and scale 1.02 eases back from exactly there, without
                // a jump.
                var fresh = element.Visibility != Visibility.Visible;
                element.Visibility = Visibility.Visible;
                // Hit testing is restored at once, because a hide in progress has turned it off.
                element.IsHitTestVisible = true;

                var duration = new Duration(TimeSpan.FromMilliseconds(280));
                element.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(fresh ? 0 : element.Opacity, 1, duration) { EasingFunction = EaseOut });
                var zoom = new DoubleAnimation(fresh ? 0.97 : scale.ScaleX, 1, duration) { EasingFunction = EaseOut };
                // One animation object drives both axes, so the scale stays uniform.
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, zoom);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, zoom);
            }
            else
            {
                // Hiding an element that is already not Visible does nothing more; Wanted has
                // already been set to false above.
                if (element.Visibility != Visibility.Visible)
                    return;

                // Hit testing is dropped as the fade starts, so clicks do not reach an element on
                // its way out.
                element.IsHitTestVisible = false;
                var duration = new Duration(TimeSpan.FromMilliseconds(220));
                // Only To is given, so the fade starts from the current opacity, including that of
                // a partly finished show.
                var fade = new DoubleAnimation(0, duration)
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };
                // If a show has taken over by the time the fade ends, Wanted is true and the
                // element is left as that show's animations put it.
                fade.Completed += (_, _) =>
                {
                    // Collapse only if nothing asked to show the element
                    // again in the meantime.
                    if (element.GetValue(WantedProperty) is false)
                    {
                        Settle(element, scale);
                        element.Visibility = Visibility.Collapsed;
                    }
                };
                // The element grows toward 103% from its current scale as it fades.
                var zoom = new DoubleAnimation(1.03, duration) { EasingFunction = EaseOut };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, zoom);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, zoom);
                element.BeginAnimation(UIElement.OpacityProperty, fade);
            }
        }

        /// <summary>
        /// Hands an element back to its plain self, with no clock left
        /// steering the opacity or the scale.
        /// </summary>
        private static void Settle(FrameworkElement element, ScaleTransform scale)
        {
            // Passing null removes the clock. Without it, an animation's held value would win over
            // the local values set next.
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = 1;
            // Restored here because a hide turns hit testing off, and only Settle or a show turns
            // it back on.
            element.IsHitTestVisible = true;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            scale.ScaleX = scale.ScaleY = 1;
        }

        /// <summary>
        /// The visibility Toggle last asked for; read when a hide animation
        /// completes.
        /// </summary>
        private static readonly DependencyProperty WantedProperty =
            DependencyProperty.RegisterAttached("Wanted", typeof(bool), typeof(Motion),
                new PropertyMetadata(true));

        /// <summary>
        /// Shine acts only on a Border and replaces its Background with a moving highlight
        /// gradient.
        /// </summary>
        public static readonly DependencyProperty ShineProperty =
            DependencyProperty.RegisterAttached("Shine", typeof(bool), typeof(Motion),
                new PropertyMetadata(false, OnShineChanged));

        public static bool GetShine(DependencyObject d) => (bool)d.GetValue(ShineProperty);
        public static void SetShine(DependencyObject d, bool value) => d.SetValue(ShineProperty, value);

        private static void OnShineChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Border band || e.NewValue is not true)
                return;

            // A RelativeTransform works in units of the brush's own box, so X = -1 puts the
            // gradient one full width to the left, off the band, and X = 1 one full width to the
            // right.
            var move = new TranslateTransform(-1, 0);
            // Both colours share the same white, so only alpha changes across the band, peaking at
            // the 0.5 stop and clear at 0.3 and 0.7.
            var bright = Color.FromArgb(0x70, 0xFF, 0xFF, 0xFF);
            var clear = Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF);
            band.Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5),
                RelativeTransform = move,
                GradientStops =
                {
                    new GradientStop(clear, 0.3),
                    new GradientStop(bright, 0.5),
                    new GradientStop(clear, 0.7),
                }
            };

            // The shine starts once the band is loaded and stops when it is
            // unloaded.
            band.Loaded += (_, _) =>
            {
                // With motion off, the band keeps its static gradient with the highlight parked
                // off the left edge at X = -1.
                if (Enabled)
                    move.BeginAnimation(TranslateTransform.XProperty,
                        new DoubleAnimation(-1, 1, new Duration(TimeSpan.FromMilliseconds(1400)))
                        {
                            // Each pass takes 1.4s from -1 to 1, then jumps back to -1 and
                            // repeats. The sine ease slows the highlight near both ends, where it
                            // is off the band.
                            RepeatBehavior = RepeatBehavior.Forever,
                            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                        });
            };
            // Removing the Forever clock on unload stops it from running for a band that is no
            // longer shown; a reload starts it again from -1.
            band.Unloaded += (_, _) =>
                move.BeginAnimation(TranslateTransform.XProperty, null);
        }

        public static readonly DependencyProperty SpinProperty =
            DependencyProperty.RegisterAttached("Spin", typeof(bool), typeof(Motion),
                new PropertyMetadata(false, OnSpinChanged));

        public static bool GetSpin(DependencyObject d) => (bool)d.GetValue(SpinProperty);
        public static void SetSpin(DependencyObject d, bool value) => d.SetValue(SpinProperty, value);

        private static void OnSpinChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement element || e.NewValue is not true)
                return;

            // The element rotates about its centre, one full turn every 0.9s with no easing, so
            // the speed is constant and the wrap from 360 to 0 is seamless.
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            var spin = new RotateTransform();
            // Any existing RenderTransform is replaced by the rotation.
            element.RenderTransform = spin;
            element.Loaded += (_, _) =>
            {
                if (Enabled)
                    spin.BeginAnimation(RotateTransform.AngleProperty,
                        new DoubleAnimation(0, 360, new Duration(TimeSpan.FromMilliseconds(900)))
                        {
                            RepeatBehavior = RepeatBehavior.Forever
                        });
            };

            // Unloading removes the clock, leaving the angle at its base value of 0; a reload
            // starts a new spin.
            element.Unloaded += (_, _) =>
                spin.BeginAnimation(RotateTransform.AngleProperty, null);
        }

        public static readonly DependencyProperty SweepProperty =
            DependencyProperty.RegisterAttached("Sweep", typeof(bool), typeof(Motion),
                new PropertyMetadata(false, OnSweepChanged));

        public static bool GetSweep(DependencyObject d) => (bool)d.GetValue(SweepProperty);
        public static void SetSweep(DependencyObject d, bool value) => d.SetValue(SweepProperty, value);

        private static void OnSweepChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement element || e.NewValue is not true)
                return;

            // This is always a new TranslateTransform, replacing any existing RenderTransform.
            var move = new TranslateTransform();
            element.RenderTransform = move;

            // Travels the parent's width minus its own, back and forth.
            void Sweep()
            {
                // The sweep needs a FrameworkElement logical parent that has been laid out.
                // Otherwise nothing starts, and a sweep already running keeps going.
                if (!Enabled || element.Parent is not FrameworkElement parent || parent.ActualWidth <= 0)
                    return;
                // For example, a 300px parent and a 60px bar give 240px of travel; a bar as wide
                // as its parent, or wider, gets 0 and stays still.
                var extent = parent.ActualWidth - element.ActualWidth;
                move.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(0, Math.Max(0, extent), new Duration(TimeSpan.FromMilliseconds(1100)))
                    {
                        // AutoReverse makes each 1.1s pass return, so one full back-and-forth
                        // takes 2.2s.
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    });
            }

            element.Loaded += (_, _) => Sweep();
            // A size change of the bar restarts the sweep from 0 with the new extent; a change
            // only in the parent's width does not restart it on its own.
            element.SizeChanged += (_, _) => Sweep();
            element.Unloaded += (_, _) =>
                move.BeginAnimation(TranslateTransform.XProperty, null);
        }

        /// <summary>
        /// A one-shot scale pop with a fade-in, played when the element loads.
        /// </summary>
        public static readonly DependencyProperty PulseProperty =
            DependencyProperty.RegisterAttached("Pulse", typeof(bool), typeof(Motion),
                new PropertyMetadata(false, OnPulseChanged));

        public static bool GetPulse(DependencyObject d) => (bool)d.GetValue(PulseProperty);
        public static void SetPulse(DependencyObject d, bool value) => d.SetValue(PulseProperty, value);

        // A soft back-out from .86 to full size with amplitude .35, so the
        // pop overshoots slightly before it settles.
        private static void OnPulseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement element || e.NewValue is not true)
                return;

            // The pop scales about the centre, and this scale replaces the element's
            // RenderTransform.
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            var scale = new ScaleTransform(1, 1);
            element.RenderTransform = scale;
            element.Loaded += (_, _) =>
            {
                // With motion off, nothing runs and the element stays as laid out.
                if (!Enabled)
                    return;
                var duration = new Duration(TimeSpan.FromMilliseconds(420));
                // The scale animates from 0.86 to 1 over 0.42s, while the opacity reaches 1 after
                // only 0.24s, so the fade finishes while the pop is still settling.
                var zoom = new DoubleAnimation(0.86, 1, duration)
                {
                    EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 }
                };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, zoom);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, zoom);

                var brighten = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(240)))
                {
                    EasingFunction = EaseOut
                };
                // The finished animations keep holding scale and opacity at 1. A later local
                // Opacity assignment therefore has no visible effect unless the clock is removed
                // first, as Settle and PlayFadeIn do.
                element.BeginAnimation(UIElement.OpacityProperty, brighten);
            };
        }
    }
}
