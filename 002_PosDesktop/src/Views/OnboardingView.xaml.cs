/*
 * The first-run and sign-in wizard over the shell. Everything shown comes from bindings to
 * OnboardingViewModel; the only code copies the two password boxes into the view model, since a
 * PasswordBox's text can't be bound.
 */
using System.Windows;
using System.Windows.Controls;
using Pos.Presentation.Shell;

namespace Pos.Desktop.Views;

public partial class OnboardingView : UserControl
{
    public OnboardingView()
    {
        InitializeComponent();
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is OnboardingViewModel vm) vm.Password = PasswordInput.Password;
    }

    private void OnConfirmChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is OnboardingViewModel vm) vm.ConfirmPassword = ConfirmBox.Password;
    }
}
