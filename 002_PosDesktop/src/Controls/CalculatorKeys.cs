/*
 * The keyboard of the calculator overlay. While it is open every key belongs to it: digits and
 * operators are pressed through CalculatorViewModel.PressCommand, Enter answers, Backspace takes
 * the last key back, Delete clears, Ctrl+C copies the answer and Esc or F8 closes it. Keys it has
 * no use for are still swallowed so the screen underneath never acts on them; only system keys
 * (Alt combinations such as Alt+F4) pass.
 */
using System.Windows;
using System.Windows.Input;
using Pos.Presentation.Shell;

namespace Pos.Desktop.Controls;

public static class CalculatorKeys
{
    /// <summary>Handles one key for the open calculator; returns whether it was consumed.</summary>
    public static bool Handle(ShellViewModel shell, KeyEventArgs e)
    {
        if (!shell.IsCalculatorOpen) return false;
        var calculator = shell.Calculator;
        var modifiers = Keyboard.Modifiers;

        // Alt combinations belong to the window (Alt+F4).
        if (e.Key == Key.System) return false;

        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            if (e.Key == Key.C && calculator.AnswerForCopy() is { } answer)
            {
                try { Clipboard.SetText(answer); }
                catch (System.Runtime.InteropServices.ExternalException) { /* clipboard busy: nothing copied */ }
            }
            return true;
        }

        switch (e.Key)
        {
            case Key.Escape:
            case Key.F8:
                calculator.CloseCommand.Execute(null);
                return true;
            case Key.Enter:
                Press(calculator, "=");
                return true;
            case Key.Back:
                Press(calculator, "⌫");
                return true;
            case Key.Delete:
                Press(calculator, "C");
                return true;
        }

        if (KeyText(e.Key, modifiers.HasFlag(ModifierKeys.Shift)) is { } text)
        {
            Press(calculator, text);
        }
        return true;
    }

    private static void Press(CalculatorViewModel calculator, string key)
    {
        if (calculator.PressCommand.CanExecute(key)) calculator.PressCommand.Execute(key);
    }

    /// <summary>The calculator key a keyboard key stands for, on a US layout; null for none.</summary>
    private static string? KeyText(Key key, bool shift)
    {
        if (key is >= Key.NumPad0 and <= Key.NumPad9) return ((char)('0' + (key - Key.NumPad0))).ToString();
        if (!shift && key is >= Key.D0 and <= Key.D9) return ((char)('0' + (key - Key.D0))).ToString();
        return key switch
        {
            Key.D5 when shift => "%",
            Key.D8 when shift => "*",
            Key.D9 when shift => "(",
            Key.D0 when shift => ")",
            Key.Decimal or Key.OemPeriod when !shift => ".",
            Key.Add => "+",
            Key.OemPlus => shift ? "+" : "=",
            Key.Subtract or Key.OemMinus when !shift => "-",
            Key.Multiply or Key.X => "*",
            Key.Divide or Key.OemQuestion when !shift => "/",
            _ => null,
        };
    }
}
