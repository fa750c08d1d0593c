/*
 * Code-behind that turns keys into view-model commands and moves focus between the count field and
 * the confirm step. It follows the current PrintLabelsViewModel through DataContextChanged and
 * moves its PropertyChanged subscription, so only one view model steers focus at a time. Focus
 * moves are queued at Input priority so they run after the visual tree has reacted to the new
 * state.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pos.Presentation.Products;

namespace Pos.Desktop.Views;

/// <summary>
/// The Print Labels dialog: focus lands on the count field, Ctrl+P prints (or confirms
/// on the confirm step), Escape cancels, and Enter is only passed on to the cancel
/// buttons and an open drop-down.
/// </summary>
public partial class PrintLabelsView : UserControl
{
    private PrintLabelsViewModel? _vm;

    public PrintLabelsView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Detach from the previous view model first, so a replaced context no longer moves
            // focus in this view.
            if (_vm != null) _vm.PropertyChanged -= OnVmChanged;
            _vm = DataContext as PrintLabelsViewModel;
            if (_vm != null)
            {
                _vm.PropertyChanged += OnVmChanged;
                Dispatcher.BeginInvoke(() =>
                {
                    CountBox.Focus();
                    CountBox.SelectAll();
                }, System.Windows.Threading.DispatcherPriority.Input);
            }
        };
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>Parks focus inside the confirm step so the dialog's commands apply.</summary>
    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PrintLabelsViewModel.IsConfirmOpen)) return;
        Dispatcher.BeginInvoke(() =>
        {
            // The confirm step defaults to Cancel, so Enter backs out and Ctrl+P
            // continues. Closing it returns focus to the count field.
            if (_vm?.IsConfirmOpen == true) ConfirmCancelButton.Focus();
            else CountBox.Focus();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm == null) return;
        // Modifiers must be exactly Control, so Ctrl+Shift+P matches none of the branches and is
        // left unhandled.
        if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // On the confirm step Ctrl+P confirms without a CanExecute check; otherwise Print runs
            // only when allowed, but the key is marked handled either way.
            if (_vm.IsConfirmOpen) _vm.ConfirmCommand.Execute(null);
            else if (_vm.PrintCommand.CanExecute(null)) _vm.PrintCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            _vm.CancelCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter does nothing on the fields or the Print/Confirm buttons; the
            // cancel buttons and an open drop-down still receive it.
            if (Keyboard.FocusedElement is Button { } button
                && button != PrintButton && button != ConfirmButton) return;
            if (Keyboard.FocusedElement is ComboBox { IsDropDownOpen: true }) return;
            e.Handled = true;
        }
    }
}
