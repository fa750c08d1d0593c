/*
 * Renders a single Geometry as a round-capped outline, mapped from a 24-unit square onto the
 * element's actual size. Foreground and StrokeThickness feed one cached Pen; their change
 * callbacks clear it and the next render rebuilds it. A change to Data only re-renders.
 */
using System.Windows;
using System.Windows.Media;

namespace Pos.Desktop.Controls
{
    /// <summary>
    /// Stroke icon: draws its geometry with one round-capped pen built from
    /// Foreground and StrokeThickness. StrokeThickness is expressed in a
    /// 24x24 viewport, which is scaled to whatever size the host gives the
    /// element.
    /// </summary>
    public class PosIcon : FrameworkElement
    {
        /// <summary>
        /// Data is given in 24x24 viewport coordinates; a null geometry draws nothing.
        /// </summary>
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register(nameof(Data), typeof(Geometry),
                typeof(PosIcon), new FrameworkPropertyMetadata(
                    null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// A change of thickness or brush drops the cached pen. AffectsRender then schedules
        /// OnRender, which builds a new one.
        /// </summary>
        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register(nameof(StrokeThickness), typeof(double),
                typeof(PosIcon), new FrameworkPropertyMetadata(
                    1.75, FrameworkPropertyMetadataOptions.AffectsRender,
                    static (d, _) => ((PosIcon)d)._pen = null));

        public static readonly DependencyProperty ForegroundProperty =
            DependencyProperty.Register(nameof(Foreground), typeof(Brush),
                typeof(PosIcon), new FrameworkPropertyMetadata(
                    Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender,
                    static (d, _) => ((PosIcon)d)._pen = null));

        // The icon defaults to a 16px square; XAML Width/Height still
        // overrides both defaults.
        static PosIcon()
        {
            WidthProperty.OverrideMetadata(typeof(PosIcon),
                new FrameworkPropertyMetadata(16.0));
            HeightProperty.OverrideMetadata(typeof(PosIcon),
                new FrameworkPropertyMetadata(16.0));
            // Not focusable, so the glyph stays out of the Tab order.
            FocusableProperty.OverrideMetadata(typeof(PosIcon),
                new FrameworkPropertyMetadata(false));
            // Pixel snapping is off, so the scaled strokes are not aligned to device pixels.
            SnapsToDevicePixelsProperty.OverrideMetadata(typeof(PosIcon),
                new FrameworkPropertyMetadata(false));
        }

        public Geometry Data
        {
            get => (Geometry)GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

        public double StrokeThickness
        {
            get => (double)GetValue(StrokeThicknessProperty);
            set => SetValue(StrokeThicknessProperty, value);
        }

        public Brush Foreground
        {
            get => (Brush)GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }

        /// <summary>
        /// A null value means the pen must be rebuilt from the current Foreground and
        /// StrokeThickness.
        /// </summary>
        private Pen? _pen;

        /// <summary>
        /// Reporting zero leaves the size to Width and Height, 16 by default, because
        /// FrameworkElement clamps the desired size to them.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) =>
            new(0, 0);

        protected override void OnRender(DrawingContext dc)
        {
            // The element may still be zero-sized; nothing to draw and
            // nothing to divide by.
            if (Data is not { } data || ActualWidth <= 0 || ActualHeight <= 0)
                return;

            // At 16x16 the factor is 16/24 ≈ 0.667, so the default 1.75 stroke draws about 1.17px
            // wide. A non-square box stretches both geometry and stroke unevenly.
            dc.PushTransform(new ScaleTransform(ActualWidth / 24.0, ActualHeight / 24.0));
            dc.DrawGeometry(null, _pen ??= CreatePen(), data);
            dc.Pop();
        }

        private Pen CreatePen()
        {
            var pen = new Pen(Foreground ?? Brushes.Black, StrokeThickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
            };
            // The pen is frozen when the brush is frozen or null. Freezing the pen would also
            // freeze a mutable brush, so a mutable brush leaves the pen unfrozen and later changes
            // to that brush still show.
            if (Foreground?.IsFrozen != false)
                pen.Freeze();
            return pen;
        }
    }
}
