/*
 * The first-run and sign-in wizard over the shell. Everything shown comes from bindings to
 * OnboardingViewModel; the code copies the two password boxes into the view model, since a
 * PasswordBox's text can't be bound, and puts the cursor in each shown step's first box.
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
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is OnboardingViewModel old) old.StepShown -= OnStepShown;
            if (e.NewValue is OnboardingViewModel vm) vm.StepShown += OnStepShown;
        };
    }

    /// <summary>Once the step's panels are laid out, the cursor goes to its first box; the welcome
    /// and restore steps have none.</summary>
    private void OnStepShown(OnboardingStep step)
    {
        TextBox? box = step switch
        {
            OnboardingStep.Register => OwnerBox,
            OnboardingStep.SignIn or OnboardingStep.Forgot => EmailBox,
            OnboardingStep.Verify or OnboardingStep.Reset or OnboardingStep.MovePc => CodeBox,
            _ => null,
        };
        if (box is not null) Dispatcher.BeginInvoke(() => box.Focus(), System.Windows.Threading.DispatcherPriority.Input);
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
