/*
 * Keeps keyboard focus in the stock adjustment form in step with its view model: the quantity box
 * when a view model arrives, then whichever field the view model asks for.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Pos.Core.Inventory;
using Pos.Presentation.Inventory;

namespace Pos.Desktop.Views;

/// <summary>The stock adjustment form: focuses the quantity when shown, and whichever field the view model
/// asks for.</summary>
public partial class AdjustStockView : UserControl
{
    private AdjustStockViewModel? _vm;

    public AdjustStockView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Unhooking the previous view model first means a replaced one can no longer move
            // focus here.
            if (_vm is not null) _vm.FocusRequested -= OnFocusRequested;
            _vm = DataContext as AdjustStockViewModel;
            if (_vm is not null)
            {
                _vm.FocusRequested += OnFocusRequested;
                // Queued at Input priority rather than focused at once, so it runs after the
                // DataContext change finishes.
                Dispatcher.BeginInvoke(() => Focus(QuantityBox), DispatcherPriority.Input);
            }
        };
    }

    /// <summary>
    /// Any value other than Reason or Note falls back to the quantity box.
    /// </summary>
    private void OnFocusRequested(AdjustmentField field) => Dispatcher.BeginInvoke(() =>
        Focus(field switch
        {
            AdjustmentField.Reason => ReasonBox,
            AdjustmentField.Note => NoteBox,
            _ => QuantityBox,
        }), DispatcherPriority.Input);

    /// <summary>Brings the control into view and focuses it; a text box also has its text selected, so
    /// typing replaces it.</summary>
    private static void Focus(Control control)
    {
        control.BringIntoView();
        control.Focus();
        // Combo boxes are only focused; text boxes also get their text selected.
        if (control is TextBox box) box.SelectAll();
    }
}
