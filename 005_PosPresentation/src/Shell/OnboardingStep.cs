/*
 * Names each screen of the first-run and sign-in flow.
 */
namespace Pos.Presentation.Shell;

/// <summary>The screen the first-run and sign-in flow is showing.</summary>
public enum OnboardingStep
{
    Welcome,
    Register,
    Verify,
    SignIn,
    Forgot,
    Reset,
    Restore,
    MovePc,
}
