/*
 * Names the sign-in field or list that holds the keyboard.
 */
namespace Pos.Presentation.Shell;

/// <summary>Which part of the sign-in screen has the keyboard.</summary>
public enum SignInFocus
{
    Cashiers,
    Pin,
    NewName,
    NewPin,
    ConfirmPin,
}
