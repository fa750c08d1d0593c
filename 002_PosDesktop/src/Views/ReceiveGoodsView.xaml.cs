/*
 * Everything shown comes from bindings to ReceiveGoodsViewModel; the code here only routes its keys.
 * Ctrl+Enter saves the receipt, Ctrl+S saves a draft and F2 puts the cursor in the search box, all
 * seen before the focused control; Esc closes on the way back up, after an open drop-down closed.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Pos.Presentation.Suppliers;

namespace Pos.Desktop.Views;

public partial class ReceiveGoodsView : UserControl
{
    public ReceiveGoodsView()
    {
        InitializeComponent();
        PreviewKeyDown += OnPreviewKeyDown;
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
            SearchBox.Focus();
            SearchBox.SelectAll();
        }
        else return;
        e.Handled = true;
    }
}
