/*
 * The settings screen: the rail of sections on the left and the chosen section on the right.
 * Everything shown comes from bindings to SettingsViewModel and its section view models. The code
 * here does the view-side step of picking a logo file and hands a category's return-window pick
 * to its view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using Pos.Desktop.Printing;
using Pos.Presentation.Settings;

namespace Pos.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    /// <summary>"Choose logo…": a picture file becomes the receipt logo, or the reason it can't.</summary>
    private void OnChooseLogo(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Pictures (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" };
        if (DataContext is not SettingsViewModel { StoreInfo: { } store } || dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        var (logo, error) = LogoImages.FromFile(dialog.FileName);
        store.SetLogo(logo, error);
    }

    /// <summary>A pick from a category's return-window menu; the stored window being shown is no
    /// pick. After the call the menu shows what is stored, as a refused pick leaves it.</summary>
    private async void OnReturnDaysChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox { DataContext: CategoryRow row, SelectedItem: ReturnDaysOption option } box
            || option == row.ReturnDays || DataContext is not SettingsViewModel { Categories: { } categories }) return;
        await categories.SetReturnDaysAsync(row, option);
        box.SetCurrentValue(Selector.SelectedItemProperty, row.ReturnDays);
    }
}
