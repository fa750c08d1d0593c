/*
 * Everything shown comes from bindings to ReceiveGoodsViewModel; there is no code here.
 */
using System.Windows.Controls;

namespace Pos.Desktop.Views;

public partial class ReceiveGoodsView : UserControl
{
    public ReceiveGoodsView()
    {
        InitializeComponent();
    }
}
