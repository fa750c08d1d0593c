/*
 * Lays out shortcut-bar children in one row. Measure sums the widths of mandatory and optional
 * children and stores whether the optional ones fit, and Arrange reads that stored choice rather
 * than recomputing it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Pos.Desktop.Controls;

/// <summary>
/// The shortcut bar at the foot of the billing surface: left-docked children
/// fill from the left, right-docked children from the right. Optional children
/// are shown only when every child fits. Measure decides that once, and the
/// arrange after it uses the same decision.
/// </summary>
public sealed class ShortcutBarPanel : Panel
{
	/// <summary>
	/// Changing Optional on a child remeasures this panel, so the fit decision is made again.
	/// </summary>
	public static readonly DependencyProperty OptionalProperty =
		DependencyProperty.RegisterAttached("Optional", typeof(bool), typeof(ShortcutBarPanel),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

	public static bool GetOptional(DependencyObject element) => (bool)element.GetValue(OptionalProperty);

	public static void SetOptional(DependencyObject element, bool value) => element.SetValue(OptionalProperty, value);

	private bool _showOptional = true;

	protected override Size MeasureOverride(Size availableSize)
	{
		var mandatory = 0d;
		var optional = 0d;
		var height = 0d;

		foreach (UIElement child in InternalChildren)
		{
			// Children get unlimited width, so DesiredSize is their natural width. For example,
			// mandatory 300 plus optional 120 is 420, which exceeds 400 available, so the optional
			// children are hidden and the panel asks for 300.
			child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
			if (GetOptional(child)) optional += child.DesiredSize.Width;
			else mandatory += child.DesiredSize.Width;
			height = Math.Max(height, child.DesiredSize.Height);
		}

		_showOptional = double.IsInfinity(availableSize.Width) || mandatory + optional <= availableSize.Width;

		var width = mandatory + (_showOptional ? optional : 0);
		return new Size(double.IsInfinity(availableSize.Width) ? width : Math.Min(width, availableSize.Width), height);
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		var left = 0d;
		var right = finalSize.Width;

		foreach (UIElement child in InternalChildren)
		{
			if (GetOptional(child) && !_showOptional)
			{
				child.Arrange(new Rect(0, 0, 0, 0));
				continue;
			}

			// Each child is clipped to the space still free between the two edges, so once the row
			// is full, later children get zero width. Children not docked Right, including those
			// left at the default, fill from the left.
			var width = Math.Min(child.DesiredSize.Width, Math.Max(0, right - left));
			if (DockPanel.GetDock(child) == Dock.Right)
			{
				right -= width;
				child.Arrange(new Rect(right, 0, width, finalSize.Height));
			}
			else
			{
				child.Arrange(new Rect(left, 0, width, finalSize.Height));
				left += width;
			}
		}

		return finalSize;
	}
}
