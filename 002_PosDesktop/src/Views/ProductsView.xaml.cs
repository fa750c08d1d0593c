/*
 * The products list; everything shown comes from bindings to ProductsViewModel.
 * Between Loaded and Unloaded the window's PreviewKeyDown is hooked, so F2 (search) and Ctrl+N
 * (add product) work wherever focus sits; Enter on the list or in the search box edits the selected
 * row, and ↓ in the search box moves into the list.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Pos.Desktop.Controls;
using Pos.Presentation.Products;

namespace Pos.Desktop.Views;

public partial class ProductsView : UserControl
{
    public ProductsView()
    {
        InitializeComponent();
        Ui.HookWindowKeys(this, OnWindowKeyDown);
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // The form and the label editor own the keyboard while open, as does the lookup.
        if (DataContext is not ProductsViewModel vm || vm.HasOpenDialog || !IsVisible || e.Handled
            || MainWindow.LookupOpenOver(this)) return;
        if (e.Key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
        }
        else if (e.Key == Key.N && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (vm.AddCommand.CanExecute(null)) vm.AddCommand.Execute(null);
        }
        else return;
        e.Handled = true;
    }

    /// <summary>↓ in the search box moves into the list, as in Suppliers.</summary>
    private void OnSearchKeyDown(object sender, KeyEventArgs e) => SuppliersView.MoveIntoRows(Rows, e);
}
