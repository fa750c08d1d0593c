/*
 * The chip the forms use for a two-way or one-of-several choice: a toggle button that shows
 * whether it is picked. It keeps ToggleButton's look and behaviour; App.xaml gives it padding.
 */
using System.Windows.Controls.Primitives;

namespace Pos.Desktop.Controls;

/// <summary>A selectable chip: a <see cref="ToggleButton"/> whose IsChecked says it is picked.</summary>
public class ChipButton : ToggleButton
{
}
