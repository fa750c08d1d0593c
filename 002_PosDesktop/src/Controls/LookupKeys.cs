/*
 * The keys of the open product lookup, which is modal: Up and Down move the highlighted row,
 * Page Up and Page Down move it further, Enter adds the highlighted product to the bill through
 * ChooseCommand, and Esc closes the lookup. Every other key is left for the lookup's search box.
 */
using System.Windows.Input;
using Pos.Presentation.Shell;

namespace Pos.Desktop.Controls;

public static class LookupKeys
{
    private const int PageRows = 10;

    /// <summary>Handles one key for the open lookup; returns whether it was consumed.</summary>
    public static bool Handle(ProductLookupViewModel lookup, KeyEventArgs e)
    {
        // Alt combinations belong to the window.
        if (e.Key == Key.System) return false;

        switch (e.Key)
        {
            case Key.Up:
                lookup.Move(-1);
                return true;
            case Key.Down:
                lookup.Move(1);
                return true;
            case Key.PageUp:
                lookup.Move(-PageRows);
                return true;
            case Key.PageDown:
                lookup.Move(PageRows);
                return true;
            case Key.Enter:
                if (lookup.ChooseCommand.CanExecute(null)) lookup.ChooseCommand.Execute(null);
                return true;
            case Key.Escape:
                lookup.CloseCommand.Execute(null);
                return true;
            case Key.F when Keyboard.Modifiers == ModifierKeys.Control:
                // Already open: Ctrl+F opens nothing more.
                return true;
            default:
                return false;
        }
    }
}
