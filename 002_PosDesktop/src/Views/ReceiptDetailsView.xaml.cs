/*
 * Everything shown comes from bindings to ReceiptDetailsViewModel; there is no code here.
 */
using System.Windows.Controls;

namespace Pos.Desktop.Views;

public partial class ReceiptDetailsView : UserControl
{
    public ReceiptDetailsView()
    {
        InitializeComponent();
    }
}
