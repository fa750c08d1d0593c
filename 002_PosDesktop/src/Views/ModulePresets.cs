/*
 * The width-dependent sizes a module screen reads from its own resources. At 1400 or wider the
 * dialog is 880 wide, dialog item lines are 34 tall and list rows take the caller's wide height;
 * below that the dialog is 820 wide, item lines 32 and rows the compact height. Sales passes
 * 50 and 48, as do Suppliers.
 */
using System.Windows;

namespace Pos.Desktop.Views;

public static class ModulePresets
{
    /// <summary>The first width that gets the wide preset.</summary>
    public const double WideMinWidth = 1400;

    /// <summary>
    /// Writes Ps.DialogW (dialog width), Ps.ItemH (a dialog's item line height) and Ps.RowH
    /// (a list row's height) into <paramref name="resources"/> for a view
    /// <paramref name="width"/> wide.
    /// </summary>
    /// <param name="wideRowHeight">The list row height at 1400 or wider.</param>
    /// <param name="compactRowHeight">The list row height below 1400.</param>
    public static void Apply(ResourceDictionary resources, double width, double wideRowHeight, double compactRowHeight)
    {
        bool wide = width >= WideMinWidth;
        resources["Ps.DialogW"] = wide ? 880.0 : 820.0;
        resources["Ps.ItemH"] = wide ? 34.0 : 32.0;
        resources["Ps.RowH"] = wide ? wideRowHeight : compactRowHeight;
    }
}
