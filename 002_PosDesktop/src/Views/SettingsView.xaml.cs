/*
 * The settings screen: the rail of sections on the left and the chosen section on the right.
 * Everything shown comes from bindings to SettingsViewModel and its section view models.
 */
using System.Windows.Controls;

namespace Pos.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
