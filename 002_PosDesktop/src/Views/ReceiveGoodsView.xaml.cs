/*
 * Everything shown comes from bindings to ReceiveGoodsViewModel; the code here only routes its keys.
 * Ctrl+Enter saves the receipt, Ctrl+S saves a draft and F2 puts the cursor in the search box, all
 * seen before the focused control; Esc closes on the way back up, after an open drop-down closed.
 * The cursor starts in the search box and moves where the view model asks, after layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pos.Presentation.Suppliers;

namespace Pos.Desktop.Views;

public partial class ReceiveGoodsView : UserControl
{
    private ReceiveGoodsViewModel? _vm;

    public ReceiveGoodsView()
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
            _vm = DataContext as ReceiveGoodsViewModel;
            if (_vm is null) return;
            _vm.FocusSearchRequested += FocusSearch;
            _vm.FocusLineRequested += OnFocusLine;
            FocusSearch();
        };
        KeyDown += (_, e) =>
        {
            // Close answers an open discard prompt first.
            if (e.Key != Key.Escape || DataContext is not ReceiveGoodsViewModel vm) return;
            vm.CloseCommand.Execute(null);
            e.Handled = true;
        };
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not ReceiveGoodsViewModel vm) return;
        // Both saves are consumed even when they can't run, so they never reach the focused control.
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key is Key.Enter or Key.S)
        {
            var save = e.Key == Key.Enter ? vm.SaveCommand : vm.SaveDraftCommand;
            if (save.CanExecute(null)) save.Execute(null);
        }
        // F2 does nothing while the discard prompt is open.
        else if (e.Key == Key.F2 && !vm.IsDiscardPromptOpen)
        {
            FocusSearch();
        }
        else return;
        e.Handled = true;
    }

    private void FocusSearch() => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
    {
        SearchBox.Focus();
        SearchBox.SelectAll();
    });

    private void OnFocusLine(ReceiptLineViewModel line) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
    {
        // Layout first, so a line that was only just added has a container.
        LinesList.UpdateLayout();
        if (LinesList.ItemContainerGenerator.ContainerFromItem(line) is FrameworkElement container
            && ReturnEditorView.Find(container) is { } qty)
        {
            qty.BringIntoView();
            qty.Focus();
            qty.SelectAll();
        }
    });
}
