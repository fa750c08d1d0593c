/*
 * Code-behind for the supplier screen that turns keyboard shortcuts, search-box arrow keys,
 * double-clicks and row buttons into commands on SuppliersViewModel. Ctrl+N and F2 are attached to
 * the hosting window only while the control is loaded, so they work wherever focus sits in that
 * window. The view model's page flags (money, returns, receipts, otherwise suppliers) decide which
 * list, search box and command each handler uses. When the view model reports a page or dialog
 * change and no dialog is open, focus goes back to the selected row or to that page's search box.
 * Enter on a list opens its selected row.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pos.Core.Suppliers;
using Pos.Presentation.Suppliers;

namespace Pos.Desktop.Views
{
    public partial class SuppliersView : UserControl
    {
        /// <summary>
        /// Kept as fields so that Unloaded removes the same instances that Loaded added to the
        /// window.
        /// </summary>
        private readonly KeyBinding _addKey;
        private readonly KeyBinding _searchKey;
        private SuppliersViewModel? _vm;   // set from DataContext
        private Window? _window;

        public SuppliersView()
        {
            InitializeComponent();
            // Every resize re-applies the module layout preset for the new width. The 50 and 48
            // values are passed to ModulePresets unchanged.
            SizeChanged += (_, e) => ApplyPreset(e.NewSize.Width);
            DataContextChanged += OnDataContextChanged;

            // RelayKey wraps plain methods as commands that can always execute, so the guards live
            // inside OnCtrlN and FocusSearchBox.
            _addKey = new KeyBinding(new RelayKey(OnCtrlN), Key.N, ModifierKeys.Control);
            _searchKey = new KeyBinding(new RelayKey(FocusSearchBox), Key.F2, ModifierKeys.None);

            // The parent window can only be found once the view is loaded. Unloaded takes the
            // bindings off again, so shortcuts do not outlive the view.
            Loaded += (_, _) =>
            {
                _window = Window.GetWindow(this);
                _window?.InputBindings.Add(_addKey);
                _window?.InputBindings.Add(_searchKey);
            };
            Unloaded += (_, _) =>
            {
                _window?.InputBindings.Remove(_addKey);
                _window?.InputBindings.Remove(_searchKey);
                _window = null;
            };
        }

        private void ApplyPreset(double width)
        {
            ModulePresets.Apply(Resources, width, 50d, 48d);
        }

        private void OnCtrlN()
        {
            // Shortcuts do nothing without a view model or while a dialog is open.
            if (_vm is null || _vm.HasOpenDialog) return;
            // Ctrl+N runs the current page's create action: receive goods, record a payment, start
            // a new return, or otherwise add a supplier.
            if (_vm.IsReceiptsPage)
            {
                if (_vm.ReceiveGoodsCommand.CanExecute(null))
                    _vm.ReceiveGoodsCommand.Execute(null);
            }
            else if (_vm.IsMoneyPage)
                _vm.RecordPaymentCommand.Execute(null);
            else if (_vm.IsReturnsPage)
            {
                if (_vm.NewReturnCommand.CanExecute(null))
                    _vm.NewReturnCommand.Execute(null);
            }
            else if (_vm.AddCommand.CanExecute(null))
                _vm.AddCommand.Execute(null);
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooking the previous view model first means a replaced view model no longer
            // triggers focus changes here.
            if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
            _vm = DataContext as SuppliersViewModel;
            if (_vm is not null) _vm.PropertyChanged += OnVmChanged;
        }

        private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The or-pattern is tested first, and the && then also requires that no dialog is
            // open, as after an editor closes. Focus is queued at Input priority so it runs after
            // the pending layout and render work.
            if (e.PropertyName is nameof(SuppliersViewModel.Form)
                or nameof(SuppliersViewModel.Page)
                or nameof(SuppliersViewModel.Editor)
                or nameof(SuppliersViewModel.Details)
                or nameof(SuppliersViewModel.Payment)
                or nameof(SuppliersViewModel.ReturnEditor)
                or nameof(SuppliersViewModel.ReturnDetails)
                or nameof(SuppliersViewModel.StatementView)
                && _vm?.HasOpenDialog == false)
                Dispatcher.BeginInvoke(FocusRows, System.Windows.Threading.DispatcherPriority.Input);
        }

        private void FocusRows()
        {
            if (!IsVisible || _vm is null) return;
            // Picks the list for the current page, with the suppliers list Rows as the fallback.
            var rows = _vm.IsMoneyPage ? MoneyRows : _vm.IsReturnsPage ? ReturnRows : _vm.IsReceiptsPage ? ReceiptRows : Rows;
            // Focus goes to the selected row's container so arrow keys keep working in the list.
            // If nothing is selected, or no container has been generated for that item, the page's
            // search box gets focus.
            if (rows.SelectedItem is not null
                && rows.ItemContainerGenerator.ContainerFromItem(rows.SelectedItem) is ListBoxItem cont)
            {
                rows.ScrollIntoView(rows.SelectedItem);
                cont.Focus();
            }
            else
                (_vm.IsMoneyPage ? MoneySearch : _vm.IsReturnsPage ? ReturnSearch : _vm.IsReceiptsPage ? ReceiptSearch : Search).Focus();
        }

        private void FocusSearchBox()
        {
            if (_vm is null || _vm.HasOpenDialog) return;
            var box = _vm.IsMoneyPage ? MoneySearch : _vm.IsReturnsPage ? ReturnSearch : _vm.IsReceiptsPage ? ReceiptSearch : Search;
            box.Focus();
            // Selecting all the text lets new typing replace the previous search.
            box.SelectAll();
        }

        /// <summary>
        /// Each search box passes the Down arrow on to the list on the same page.
        /// </summary>
        private void OnSearchKeyDown(object sender, KeyEventArgs e) => MoveIntoRows(Rows, e);

        private void OnReceiptSearchKeyDown(object sender, KeyEventArgs e) => MoveIntoRows(ReceiptRows, e);

        private void OnReturnSearchKeyDown(object sender, KeyEventArgs e) => MoveIntoRows(ReturnRows, e);

        private void OnMoneySearchKeyDown(object sender, KeyEventArgs e) => MoveIntoRows(MoneyRows, e);

        private void OnMoneyDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListBoxItem { DataContext: AccountRow row } && _vm is not null)
                _vm.OpenStatementCommand.Execute(row);
        }

        private void OnMoneyButtonClick(object sender, RoutedEventArgs e)
        {
            // Clicks from buttons inside a row bubble up to this handler. OriginalSource is the
            // pressed button, and its Tag picks the action. Unknown tags return before Handled is
            // set, so the event keeps bubbling.
            if (e.OriginalSource is not Button { DataContext: AccountRow row } button || _vm is null) return;
            switch (button.Tag as string)
            {
                case "Pay": _vm.RecordPaymentCommand.Execute(row); break;
                case "Ledger": _vm.OpenStatementCommand.Execute(row); break;
                default: return;
            }
            e.Handled = true;
        }

        private void OnReturnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListBoxItem { DataContext: ReturnRow row } && _vm is not null)
                _vm.OpenReturnCommand.Execute(row);
        }

        /// <summary>Enter on a list opens its selected row, as a double-click opens the clicked one.</summary>
        private void OnRowsKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || _vm is null) return;
            ICommand command = sender == ReceiptRows ? _vm.OpenReceiptCommand : sender == ReturnRows ? _vm.OpenReturnCommand
                : sender == MoneyRows ? _vm.OpenStatementCommand : _vm.EditCommand;
            if (command.CanExecute(null)) command.Execute(null);
            e.Handled = true;
        }

        internal static void MoveIntoRows(ListBox rows, KeyEventArgs e)
        {
            if (e.Key == Key.Down && rows.Items.Count > 0)
            {
                // An existing selection is kept; with none, -1 becomes 0 and the first item is
                // selected.
                rows.SelectedIndex = Math.Max(rows.SelectedIndex, 0);
                // Forcing layout generates the item containers, so ContainerFromIndex can return
                // the selected row's container for focusing.
                rows.UpdateLayout();
                rows.ScrollIntoView(rows.SelectedItem);
                (rows.ItemContainerGenerator.ContainerFromIndex(rows.SelectedIndex) as ListBoxItem)?.Focus();
                e.Handled = true;
            }
        }

        private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A null view model makes the check false, and the editor opens only when EditCommand
            // allows this row.
            if (sender is ListBoxItem { DataContext: SupplierListItem row }
                && (_vm?.EditCommand.CanExecute(row) ?? false))
                _vm.EditCommand.Execute(row);
        }

        private void OnReceiptDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListBoxItem { DataContext: ReceiptRow row } && _vm is not null)
                _vm.OpenReceiptCommand.Execute(row);
        }

        private void OnRowButtonClick(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is not Button { DataContext: SupplierListItem row } button || _vm is null)
                return;
            // Edit is checked with CanExecute, while Receive runs directly. Any other tag leaves
            // the event unhandled.
            if ((button.Tag as string) == "Edit" && _vm.EditCommand.CanExecute(row))
            {
                _vm.EditCommand.Execute(row);
                e.Handled = true;
            }
            else if ((button.Tag as string) == "Receive")
            {
                _vm.ReceiveFromCommand.Execute(row);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Clicks on the scrim are marked handled so they stop bubbling there.
        /// </summary>
        private void OnScrimClick(object sender, MouseButtonEventArgs e) => e.Handled = true;

        /// <summary>
        /// Minimal ICommand for the key bindings: it can always execute, so CanExecuteChanged is
        /// never raised and its accessors are empty.
        /// </summary>
        private sealed class RelayKey : ICommand
        {
            private readonly Action run;
            public RelayKey(Action run) => this.run = run;
            public event EventHandler? CanExecuteChanged
            {
                add { }
                remove { }
            }
            public bool CanExecute(object? parameter) => true;
            public void Execute(object? parameter) => run();
        }
    }
}
