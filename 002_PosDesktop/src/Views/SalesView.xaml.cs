/*
 * Routes the keyboard for the past-sales list and adjusts its layout to the window width. A
 * window-level PreviewKeyDown handler is attached on Loaded and removed on Unloaded, so it sees
 * keys before the focused control does. It defers first to the return dialog, then to open Sale
 * details, and only then acts on F2 and the date picker. The search box and the list add their own
 * Down and Enter handling. The view model is tracked through DataContextChanged so that closing
 * Sale details sends focus back to the selected row.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Pos.Presentation.Sales;

namespace Pos.Desktop.Views;

/// <summary>
/// Past sales. <c>ESC</c> closes an open date picker, else the promoted Sale details dialog. <c>F2</c> jumps the cursor to search,
/// <c>Down</c> steps from there into the rows, and <c>Enter</c> opens the chosen sale.
/// <c>Ctrl+P</c> reprints the slip while Sale details are promoted.
/// </summary>
public partial class SalesView : UserControl
{
    /// <summary>
    /// Kept so the PropertyChanged handler can be removed from the previous view model when
    /// DataContext changes.
    /// </summary>
    private SalesViewModel? _vm;
    /// <summary>
    /// The window whose PreviewKeyDown was hooked; Unloaded detaches from this same window even if
    /// the control has moved.
    /// </summary>
    private Window? _window;

    public SalesView()
    {
        InitializeComponent();

        // Compact rows at narrow widths.
        SizeChanged += (_, e) =>
        {
            ModulePresets.Apply(Resources, e.NewSize.Width, 50, 48);
            // At 1400 or wider the dialog is 880 wide and rows are 34 tall; at 1200 they are 820
            // and 32.
            bool wide = e.NewSize.Width >= ModulePresets.WideMinWidth;
            Resources["Ps.DialogW"] = wide ? 880.0 : 820.0;
            Resources["Ps.ItemH"] = wide ? 34.0 : 32.0;
        };

        DataContextChanged += (_, _) =>
        {
            // Unsubscribing first stops a replaced view model from still calling into this view.
            if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
            _vm = DataContext as SalesViewModel;
            if (_vm is not null) _vm.PropertyChanged += OnVmChanged;
        };

        Loaded += (_, _) =>
        {
            _window = Window.GetWindow(this);
            if (_window is not null) _window.PreviewKeyDown += OnWindowKeyDown;
        };
        Unloaded += (_, _) =>
        {
            if (_window is not null) _window.PreviewKeyDown -= OnWindowKeyDown;
            _window = null;
        };
    }

    /// <summary>Hand the keys back to the list once the Sale details dialog closes.</summary>
    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Acts only when Details becomes null, and waits until Input priority so pending work
        // finishes before focus moves.
        if (e.PropertyName == nameof(SalesViewModel.Details) && _vm?.Details is null)
            Dispatcher.BeginInvoke(FocusSelectedRow, DispatcherPriority.Input);
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Ignores keys that are already handled, keys while this view is hidden, and keys while
        // MainWindow.LookupOpenOver is true for this view.
        if (_vm is null || !IsVisible || e.Handled || MainWindow.LookupOpenOver(this)) return;

        // The return dialog owns the keyboard.
        if (_vm.ReturnDialog is not null) return;

        // While Sale details are open, only Ctrl+P and Escape act; Tab, Enter, Down and Up are
        // swallowed so they cannot move focus or open rows behind the dialog.
        if (_vm.Details is not null)
        {
            var details = _vm.Details;
            if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // The key is consumed even when reprint cannot run, so Ctrl+P never reaches other
                // handlers.
                if (details.ReprintCommand.CanExecute(null)) details.ReprintCommand.Execute(null);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                details.CloseCommand.Execute(null);
                e.Handled = true;
                return;
            }
            if (e.Key is Key.Tab or Key.Enter or Key.Down or Key.Up) e.Handled = true;
            return;
        }

        // Escape is consumed here only when the picker is open; otherwise it passes on.
        if (e.Key == Key.F2)
        {
            SalesSearch.Focus();
            SalesSearch.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _vm.Period.IsDatePickerOpen)
        {
            _vm.Period.ClosePicker();
            e.Handled = true;
        }
    }

    /// <summary>Down out of the box steps into the rows; Enter opens the selected sale, or the first one.</summary>
    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        // With no rows, Down and Enter are left to the text box.
        if (_vm is null || SaleRows.Items.Count == 0) return;

        if (e.Key == Key.Down)
        {
            // Keeps the current selection, or picks the first row when SelectedIndex is -1.
            SaleRows.SelectedIndex = Math.Max(SaleRows.SelectedIndex, 0);
            FocusSelectedRow();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Select the first row when none is chosen, then open its Sale details.
            _vm.SelectedRow ??= _vm.Rows[0];
            _vm.ViewDetailsCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>Enter opens the selected row's Sale details.</summary>
    private void OnRowsKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && _vm?.SelectedRow is not null)
        {
            _vm.ViewDetailsCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>Double-clicking a row opens its Sale details.</summary>
    private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Passes the row itself, while the keyboard paths pass null and rely on SelectedRow.
        if (sender is ListBoxItem { DataContext: SaleRow row }) _vm?.ViewDetailsCommand.Execute(row);
    }

    /// <summary>Opens Sale details when a row's button tagged "View details" is clicked.</summary>
    private void OnRowButtonClick(object sender, RoutedEventArgs e)
    {
        // The list-level Click handler sees every button inside a row; the Tag check limits it to
        // the View details tile.
        if (e.OriginalSource is Button { Tag: string kind, DataContext: SaleRow row } && kind == "View details")
        {
            _vm?.ViewDetailsCommand.Execute(row);
            e.Handled = true;
        }
    }

    private void FocusSelectedRow()
    {
        // A deferred call can arrive after the view is hidden; focus is then left alone.
        if (!IsVisible) return;
        if (SaleRows.SelectedItem is { } item)
        {
            SaleRows.ScrollIntoView(item);
            // In the virtualized list the container may not exist until layout runs; forcing
            // layout lets ContainerFromItem find it.
            SaleRows.UpdateLayout();
            (SaleRows.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem)?.Focus();
        }
    }

    /// <summary>The open time-period popover is modal — clicks outside it are swallowed.</summary>
    private void OnScrimClick(object sender, MouseButtonEventArgs e) => e.Handled = true;
}
