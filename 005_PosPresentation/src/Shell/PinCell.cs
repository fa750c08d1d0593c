namespace Pos.Presentation.Shell;

/// <summary>
/// What one dot of the PIN keypad shows: whether it is filled, and the digit it represents (blank when it shows
/// "&#8226;"). The two "show" flags drive which of the dot or the digit text is visible.
/// </summary>
public sealed record PinCell(bool Filled, string? Digit)
{
    /// <summary>Whether this dot shows the entered digit (== <see cref="Digit"/> is not null).</summary>
    public bool ShowsDigit => Digit is not null;

    /// <summary>Whether this dot shows the "&#8226;": filled but with no digit to show.</summary>
    public bool ShowsDot => Filled && Digit is null;
}
