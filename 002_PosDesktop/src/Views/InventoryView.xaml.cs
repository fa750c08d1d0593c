/*
 * The inventory screen; everything shown comes from bindings to InventoryViewModel.
 */
using System.Windows.Controls;

namespace Pos.Desktop.Views;

public partial class InventoryView : UserControl
{
    public InventoryView()
    {
        InitializeComponent();
    }
}
