/*
 * The calculator overlay; its keys and buttons drive CalculatorViewModel, so there is no code here.
 */
using System.Windows.Controls;

namespace Pos.Desktop.Views;

public partial class CalculatorView : UserControl
{
    public CalculatorView()
    {
        InitializeComponent();
    }
}
