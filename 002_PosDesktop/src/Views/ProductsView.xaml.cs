/*
 * The products list; everything shown comes from bindings to ProductsViewModel.
 */
using System.Windows.Controls;

namespace Pos.Desktop.Views;

public partial class ProductsView : UserControl
{
    public ProductsView()
    {
        InitializeComponent();
    }
}
