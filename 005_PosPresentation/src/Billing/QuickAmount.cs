namespace Pos.Presentation.Billing;

/// <summary>
/// One button of the quantity keypad: the number it shows and the number it sets.
/// </summary>
/// <param name="Label">The button's face.</param>
/// <param name="Value">The amount it enters.</param>
/// <param name="IsActive">Whether the button is the one currently selected.</param>
public sealed record QuickAmount(string Label, decimal Value, bool IsActive);
