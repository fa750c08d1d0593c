/*
 * Draws a Code 128 barcode for Value across the element's full width and height, with ten modules
 * of blank space on each side. Changing Value or Fill re-renders it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Pos.Core.Labels;

namespace Pos.Desktop.Controls;

/// <summary>
/// Code 128 bars for a string, drawn at render time as vector rectangles
/// from the same <see cref="Code128"/> widths the printers use.
/// </summary>
public sealed class BarcodeBars : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(string), typeof(BarcodeBars),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
        nameof(Fill), typeof(Brush), typeof(BarcodeBars),
        new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x11)), FrameworkPropertyMetadataOptions.AffectsRender));

    public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        // Nothing is drawn for an empty value or before layout has given the element a size.
        if (string.IsNullOrEmpty(Value) || ActualWidth <= 0 || ActualHeight <= 0) return;
        var widths = Code128.Widths(Value);
        int units = widths.Sum() + 20; // ten modules of quiet space per side
        // Example: widths summing to 90 give 110 units, so at 220 dips wide each unit is 2 dips
        // and the first bar starts at 20.
        double unit = ActualWidth / units;
        double x = 10 * unit;
        for (int i = 0; i < widths.Count; i++)
        {
            double width = widths[i] * unit;
            // Even entries are bars and odd entries are spaces, and every entry advances x.
            if (i % 2 == 0) dc.DrawRectangle(Fill, null, new Rect(x, 0, width, ActualHeight));
            x += width;
        }
    }
}
