/*
 * Limits the items scroller to twelve item lines, and sizes it again whenever the view loads or
 * lays out.
 */
using System.Windows;
using System.Windows.Controls;

namespace Pos.Desktop.Views;

/// <summary>
/// The items list scrolls rather than growing: a long receipt would otherwise
/// stretch the card off-screen. The height is capped at a fixed number of
/// visible item lines.
/// </summary>
public partial class SaleDetailsView : UserControl
{
    private const int VisibleLines = 12;

    public SaleDetailsView()
    {
        InitializeComponent();

        Loaded += (_, _) => SizeItems();
        // The item height resource may change later, so re-check after layout passes.
        LayoutUpdated += (_, _) => SizeItems();
    }

    private void SizeItems()
    {
        // The line height comes from the Ps.ItemH resource, or 34 if that resource is missing or
        // isn't a double. With 34 the cap is 34 × 12 = 408.
        double lineH = TryFindResource("Ps.ItemH") is double d ? d : 34;
        double height = lineH * VisibleLines;

        // LayoutUpdated fires on every measure pass; only touch the property
        // when the value actually changes, or the pass re-triggers itself.
        if (Math.Abs(ItemsScroll.MaxHeight - height) > 0.5)
            ItemsScroll.MaxHeight = height;
    }
}
