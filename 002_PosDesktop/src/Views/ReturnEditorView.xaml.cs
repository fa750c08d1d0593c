/*
 * Makes a supplier-return editor usable from the keyboard, with screen-wide shortcuts for save,
 * close and search, arrow-key travel between the search box and its match list, and focus moves
 * requested by the view model. The FocusSearchRequested and FocusLineRequested handlers are moved
 * to the new view model whenever DataContext changes. Every focus move is queued on the dispatcher
 * so it happens after layout. OnFocusLine walks the visual tree of a line's container to reach its
 * QtyBox.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Pos.Presentation.Suppliers;

namespace Pos.Desktop.Views;

public partial class ReturnEditorView : UserControl
{
    private ReturnEditorViewModel? _vm;

    public ReturnEditorView()
    {
        InitializeComponent();
        PreviewKeyDown += OnPreviewKeyDown;

        DataContextChanged += (_, _) =>
        {
            if (_vm is not null)
            {
                _vm.FocusSearchRequested -= FocusSearch;
                _vm.FocusLineRequested -= OnFocusLine;
            }
            _vm = DataContext as ReturnEditorViewModel;
            if (_vm is not null)
            {
                _vm.FocusSearchRequested += FocusSearch;
                _vm.FocusLineRequested += OnFocusLine;

                // Focus starts in the supplier box until a supplier is set, and in search after
                // that.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
                {
                    if (_vm?.SupplierId is null) SupplierBox.Focus();
                    else FocusSearch();
                });
            }
        };
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm is null) return;

        // Ctrl+Enter is consumed even when saving isn't allowed, so it never reaches the focused
        // control.
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Enter)
        {
            if (_vm.SaveCommand.CanExecute(null)) _vm.SaveCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape)
        {
            _vm.CloseCommand.Execute(null);
            e.Handled = true;
            return;
        }
        // F2 does nothing while the discard prompt is open, but Escape above still runs Close.
        if (e.Key == Key.F2 && !_vm.IsDiscardPromptOpen)
        {
            FocusSearch();
            e.Handled = true;
        }
    }

    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm is null) return;

        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            _vm.AddMatchCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Down && _vm.HasMatches)
        {
            // Moves down one row, or to row 0 when nothing is selected, and stops at the last row.
            // With 3 items, -1 becomes 0, 0 becomes 1, and 2 stays at 2.
            MatchList.SelectedIndex = Math.Min(Math.Max(MatchList.SelectedIndex, 0)
                + (MatchList.SelectedIndex >= 0 ? 1 : 0), MatchList.Items.Count - 1);
            (MatchList.ItemContainerGenerator.ContainerFromIndex(MatchList.SelectedIndex)
                as ListBoxItem)?.Focus();
            e.Handled = true;
        }
    }

    private void OnMatchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            _vm?.AddMatchCommand.Execute(null);
            e.Handled = true;
            return;
        }
        // Pressing Up on the first row, or with no row selected, sends focus back to the search
        // box.
        if (e.Key == Key.Up && MatchList.SelectedIndex <= 0)
        {
            FocusSearch();
            e.Handled = true;
        }
    }

    private void OnMatchClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBoxItem item && item.DataContext is ProductMatch match)
            _vm?.AddMatchCommand.Execute(match);
    }

    private void FocusSearch()
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
        });
    }

    private void OnFocusLine(ReturnLineViewModel line)
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            // Forcing layout first lets ContainerFromItem find a container for a line that was
            // only just added.
            LinesList.UpdateLayout();
            if (LinesList.ItemContainerGenerator.ContainerFromItem(line) is FrameworkElement container)
            {
                TextBox? qty = Find(container);
                if (qty is not null)
                {
                    qty.BringIntoView();
                    qty.Focus();
                    qty.SelectAll();
                }
            }
        });
    }

    /// <summary>
    /// Searches the visual tree depth first and returns the first TextBox named QtyBox, or null if
    /// there is none.
    /// </summary>
    internal static TextBox? Find(DependencyObject root)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is TextBox t && t.Name == "QtyBox") return t;
            TextBox? found = Find(child);
            if (found is not null) return found;
        }
        return null;
    }
}
