/*
 * Code-behind with no logic beyond loading its markup; everything shown comes from bindings.
 */
using System.Windows.Controls;

namespace Pos.Desktop.Views;

/// <summary>
/// The stand-in screen for a module whose UI has not shipped yet. Its title and status
/// badge bind to the owning view model.
/// </summary>
public partial class PlaceholderModuleView : UserControl
{
    public PlaceholderModuleView()
    {
        InitializeComponent();
    }
}
