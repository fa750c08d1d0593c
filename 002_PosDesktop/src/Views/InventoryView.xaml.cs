/*
 * The inventory screen; everything shown comes from bindings to InventoryViewModel.
 * Enter on the stock list adjusts the selected row through a KeyBinding. F2 puts the cursor in the
 * open tab's search box wherever focus is, so the window's PreviewKeyDown is hooked between Loaded
 * and Unloaded. ↓ in a search box moves into its tab's list.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Pos.Desktop.Controls;
using Pos.Presentation.Inventory;

namespace Pos.Desktop.Views;

public partial class InventoryView : UserControl
{
    public InventoryView()
    {
        InitializeComponent();
        Ui.HookWindowKeys(this, OnWindowKeyDown);
    }

    /// <summary>F2 is Search on every tab; it waits while the adjust dialog or the lookup is open.</summary>
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.F2 || e.Handled || !IsVisible || DataContext is not InventoryViewModel { IsDialogOpen: false } vm
            || MainWindow.LookupOpenOver(this)) return;
        var box = vm.IsHistory ? HistorySearch : vm.IsExpiry ? ExpirySearch : StockSearch;
        box.Focus();
        box.SelectAll();
        e.Handled = true;
    }

    /// <summary>↓ in a tab's search box moves into that tab's list, as in Suppliers.</summary>
    private void OnSearchKeyDown(object sender, KeyEventArgs e) =>
        SuppliersView.MoveIntoRows(sender == HistorySearch ? HistoryRows : sender == ExpirySearch ? ExpiryRows : StockRows, e);
}
