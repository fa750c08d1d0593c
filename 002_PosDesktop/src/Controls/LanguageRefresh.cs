/*
 * Re-applies the UI language to a window that is already open: its flow direction, and every
 * binding in its tree read again, so text the view models translate through L.T shows in the new
 * language without reopening the window.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Pos.Desktop.Controls;

public static class LanguageRefresh
{
    /// <summary>Sets the window's flow direction from <see cref="LanguageSource"/> and refreshes its bindings.</summary>
    public static void Apply(Window window)
    {
        window.FlowDirection = LanguageSource.Instance.FlowDirection;
        Refresh(window);
    }

    /// <summary>
    /// Walks the visual tree, and the logical tree where the visual one has nothing yet, and
    /// asks each bound property to read its source again.
    /// </summary>
    private static void Refresh(DependencyObject node)
    {
        var values = node.GetLocalValueEnumerator();
        while (values.MoveNext())
        {
            BindingOperations.GetBindingExpressionBase(node, values.Current.Property)?.UpdateTarget();
        }

        int count = node is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetChildrenCount(node) : 0;
        if (count > 0)
        {
            for (int i = 0; i < count; i++)
            {
                Refresh(VisualTreeHelper.GetChild(node, i));
            }
            return;
        }

        foreach (var child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is DependencyObject d) Refresh(d);
        }
    }
}
