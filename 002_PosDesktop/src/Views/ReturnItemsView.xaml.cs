/*
 * Runs a sale's return-items list from the keyboard by turning key presses into view model calls
 * before the focused control sees them. Selection changes coming back from the view model are
 * watched so the selected row is scrolled into view. That subscription moves from the old view
 * model to the new one when DataContext changes. Row keys also need no modifier other than Shift,
 * and no scan in progress on the main window's scanner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Pos.Presentation.Sales;

namespace Pos.Desktop.Views;

/// <summary>
/// Code-behind for the return-items screen. Ctrl+Enter triggers Refund, Esc cancels,
/// +/− change the selected row, ↑/↓ move the selection and A selects all,
/// but only when the reason box isn't focused.
/// </summary>
public partial class ReturnItemsView : UserControl
{
    public ReturnItemsView()
    {
        InitializeComponent();

        PreviewKeyDown += OnPreviewKeyDown;
        Loaded += (_, _) =>
        {
            // Land keyboard focus in the screen so the operator can navigate
            // with the keyboard without first clicking on the list.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                () => MoveFocus(new TraversalRequest(FocusNavigationDirection.First)));
        };
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is ReturnItemsViewModel oldVm)
                oldVm.PropertyChanged -= OnVmChanged;
            if (e.NewValue is ReturnItemsViewModel newVm)
                newVm.PropertyChanged += OnVmChanged;
        };
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // ↑/↓ move SelectedRow without moving focus, so keep the highlighted
        // row on screen.
        if (e.PropertyName == nameof(ReturnItemsViewModel.SelectedRow)
            && sender is ReturnItemsViewModel {SelectedRow: { } row})
        {
            // A row whose container hasn't been generated has nothing to bring into view, so the
            // list doesn't scroll.
            if (RowList.ItemContainerGenerator.ContainerFromItem(row) is FrameworkElement c)
                c.BringIntoView();
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not ReturnItemsViewModel vm) return;

        switch (e.Key)
        {
            case Key.Enter:
                // Ctrl+Enter runs Refund only if it can execute, but the key is consumed either
                // way.
                if (Keyboard.Modifiers == ModifierKeys.Control && vm.RefundCommand.CanExecute(null))
                    vm.RefundCommand.Execute(null);
                // A plain Enter on any other focused button is left to that button.
                if (Keyboard.Modifiers == ModifierKeys.Control
                    || Keyboard.FocusedElement is not Button b || b == RefundButton || b == ExchangeButton)
                    e.Handled = true;
                break;

            case Key.Escape:
                // Escape runs Cancel without checking CanExecute and is always consumed.
                vm.CancelCommand.Execute(null);
                e.Handled = true;
                break;

            default:
                if (Keyboard.FocusedElement != ReasonBox
                    && Keyboard.Modifiers is ModifierKeys.None or ModifierKeys.Shift)
                {
                    // Keys that arrive during a scanner scan are left to the scanner.
                    if ((Window.GetWindow(this) as MainWindow)?.Scanner.KeyInScan == true)
                        break;

                    switch (e.Key)
                    {
                        case Key.Add or Key.OemPlus: vm.IncreaseSelected(); break;
                        case Key.Subtract or Key.OemMinus: vm.DecreaseSelected(); break;
                        case Key.Up: vm.MoveSelection(-1); break;
                        case Key.Down: vm.MoveSelection(1); break;
                        // Shift+A doesn't select all. It falls to the default case and stays
                        // unhandled.
                        case Key.A when Keyboard.Modifiers == ModifierKeys.None:
                            vm.AllSelected(); break;
                        // Any other key returns before Handled is set, so typing still reaches the
                        // focused control.
                        default: return;
                    }
                    e.Handled = true;
                }
                break;
        }
    }
}
