/*
 * Code-behind for the product search list that keeps scroll position in step with
 * ProductLookupViewModel and forwards double-clicks to its choose command. It follows the data
 * context to move its SelectionMoved subscription.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pos.Presentation.Shell;

namespace Pos.Desktop.Views;

/// <summary>
/// The product lookup: focuses the search box on load, keeps the selected row scrolled
/// into view when the view model moves the selection, and chooses a row on double-click.
/// </summary>
public partial class ProductLookupView
{
    private ProductLookupViewModel? _vm;

    public ProductLookupView()
    {
        InitializeComponent();
        Loaded += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            LookupBox.Focus();
            LookupBox.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
        DataContextChanged += (_, _) =>
        {
            if (_vm != null) _vm.SelectionMoved -= OnSelectionMoved;
            _vm = DataContext as ProductLookupViewModel;
            if (_vm != null) _vm.SelectionMoved += OnSelectionMoved;
        };
    }

    private void OnSelectionMoved()
    {
        // A null selection scrolls nothing, so clearing the selection keeps the list where it was.
        if (_vm?.Selected is { } row) LookupRows.ScrollIntoView(row);
    }

    private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Runs only when CanExecute allows it, and the command receives null, not the clicked row.
        if (_vm != null && _vm.ChooseCommand.CanExecute(null)) _vm.ChooseCommand.Execute(null);
    }
}
