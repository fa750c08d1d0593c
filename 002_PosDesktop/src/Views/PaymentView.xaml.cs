/*
 * Code-behind that only handles keyboard focus for the payment screen.
 */
using System.Windows;
using System.Windows.Controls;

namespace Pos.Desktop.Views;

/// <summary>The payment view. Focus lands on the amount field each time the view is
/// loaded and the text is pre-selected, so the cashier can type over it straight away.</summary>
public partial class PaymentView : UserControl
{
    public PaymentView()
    {
        InitializeComponent();
        // Deferred at Input priority so focus is taken after the Loaded handler returns and the
        // tree can accept it.
        Loaded += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            AmountBox.Focus();
            AmountBox.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }
}
